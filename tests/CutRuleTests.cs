/*
 * Checks the cut volume, yield multiplier and stamina cost numbers that DigSettings derives from a
 * dig profile.
 */
using HearthBelow.Digging;
using Xunit;
using static HearthBelow.HearthBelowPlugin;

namespace HearthBelow.Tests;

public class CutRuleTests : GameTest
{
	[Fact]
	public void CutVolumeYieldAndCostFollowTheDefaultCut()
	{
		// A Gradual cut takes half of a Blast: a cube of radius 1 gives 4 against 8, and a sphere
		// gives 2.094 against 4/3·π ≈ 4.189.
		Assert.Equal(4f, DigSettings.CutVolume(1f, DigShape.Cube, DigStyle.Gradual));
		Assert.Equal(2.094f, DigSettings.CutVolume(1f, DigShape.Sphere, DigStyle.Gradual), 3);
		Assert.Equal(8f, DigSettings.CutVolume(1f, DigShape.Cube, DigStyle.Blast));
		Assert.Equal(4.189f, DigSettings.CutVolume(1f, DigShape.Sphere, DigStyle.Blast), 3);

		// Twice the default radius takes four times the default's volume; the scaling goes by its cube root.
		var large = new DigProfile(3.2f, DigShape.Sphere, DigStyle.Gradual);
		Assert.Equal(1.587f, DigSettings.YieldMultiplier(large), 3);
		Assert.Equal(1.587f, DigSettings.CostFor(large), 3);
	}

	[Fact]
	public void YieldIsNeverBelowOneAndCostIsOneWhileLocked()
	{
		var small = new DigProfile(1f, DigShape.Sphere, DigStyle.Gradual);
		// Even with -100 as the second argument, the multiplier is held at 1.
		Assert.Equal(1f, DigSettings.YieldMultiplier(small, -100f));
		// A cut smaller than the default may cost less than one.
		Assert.True(DigSettings.CostFor(small) < 1f);

		AllowDigCustomization.Value = Toggle.Off;
		// While locked, even a large Blast cube costs exactly 1.
		Assert.Equal(1f, DigSettings.CostFor(new DigProfile(3.2f, DigShape.Cube, DigStyle.Blast)));
	}
}
