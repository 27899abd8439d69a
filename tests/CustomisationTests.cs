/*
 * Drives dig customisation through simulated keys and the wheel, checking the results in
 * DigSettings and in the config file. While Left Alt is held, the wheel changes the radius instead
 * of the camera zoom, and the 1 and 2 keys cycle the shape and the mode. The saved section of the
 * config is expected to change only after the modifier is released. Other cases cover the tool's
 * radius cap with its message, the minimum radius, and refusal of every edit when the server turns
 * customisation off.
 */
using System.IO;
using HearthBelow.Digging;
using UnityEngine;
using Xunit;
using static HearthBelow.HearthBelowPlugin;

namespace HearthBelow.Tests;

public class CustomisationTests : GameTest
{
	/// <summary>
	/// Each test starts with the preview on; GameTest.Dispose turns it off again and resets the
	/// saved settings.
	/// </summary>
	public CustomisationTests() => DigPreview.Value = Toggle.On;

	private static string Saved()
	{
		string text = File.ReadAllText(ConfigFile.ConfigFilePath);
		// Cuts the file text from the "[4 - Saved]" header on, so the asserts only see that
		// section; with no such header IndexOf gives -1 and the range throws.
		return text[text.IndexOf("[4 - Saved]")..];
	}

	[Fact]
	public void WheelAndKeysUnderTheModifierChangeTheDigAndSaveOnceOnRelease()
	{
		Input.SetKey(KeyCode.LeftAlt, true);
		Frames();
		float zoom = World.Camera.m_distance;
		Wheel(0.1f);
		Tap(KeyCode.Alpha1);
		Tap(KeyCode.Alpha2);
		// From the reset state of Sphere and Gradual, one press of 1 gives Cube and one press of 2
		// gives Blast.
		Assert.Equal((2.1f, DigShape.Cube, DigStyle.Blast), (DigSettings.Radius, DigSettings.Shape, DigSettings.Mode));
		Assert.Equal(zoom, World.Camera.m_distance);
		// While the modifier is held, the saved radius in the file still reads the reset value 0.
		Assert.Contains("Radius = 0\n", Saved());

		Input.SetKey(KeyCode.LeftAlt, false);
		Frames();
		Assert.Contains("Radius = 2.1", Saved());
		Assert.Contains("Shape = Cube", Saved());
		Assert.Contains("Mode = Blast", Saved());
	}

	[Fact]
	public void WheelStopsAtTheToolCapWithAMessageAndLeavesTheGameAloneWhenLocked()
	{
		SavedDigRadius.Value = 3f;
		Input.SetKey(KeyCode.LeftAlt, true);
		Frames();
		Wheel(0.1f);
		// With 3 saved and the tool capped at 3, the wheel leaves the radius unchanged and shows
		// the cap message.
		Assert.Equal((3f, "This tool can't dig any wider"), (DigSettings.Radius, MessageHud.s_lastCenterMessage));

		AllowDigCustomization.Value = Toggle.Off;
		float zoom = World.Camera.m_distance;
		Wheel(0.1f);
		Tap(KeyCode.Alpha1);
		Assert.NotEqual(zoom, World.Camera.m_distance);
		// Once locked, the radius reads 1.6 rather than the saved 3, and the 1 key no longer
		// changes the shape.
		Assert.Equal((1.6f, DigShape.Sphere), (DigSettings.Radius, DigSettings.Shape));
		Assert.Equal("Dig settings are locked on this server", MessageHud.s_lastCenterMessage);
	}

	[Fact]
	public void AdjustRadiusKeepsToTheMinimumAndBothCaps()
	{
		// From an unsaved radius, one step of -0.5 gives 1.1, so the step starts from 1.6.
		Assert.True(DigSettings.AdjustRadius(-0.5f, float.PositiveInfinity));
		Assert.Equal(1.1f, SavedDigRadius.Value, 3);
		Assert.True(DigSettings.AdjustRadius(-0.5f, float.PositiveInfinity));
		// The second step reaches the minimum, so the third changes nothing and reports false.
		Assert.False(DigSettings.AdjustRadius(-0.5f, float.PositiveInfinity));
		Assert.Equal(DigSettings.MinPlayerRadius, SavedDigRadius.Value);

		SavedDigRadius.Value = 4f;
		// Growth past 4 is refused even with no tool cap.
		Assert.False(DigSettings.AdjustRadius(0.5f, float.PositiveInfinity));
		// A saved radius above the tool's cap is adjusted from the cap.
		Assert.True(DigSettings.AdjustRadius(-0.5f, 3f));
		Assert.Equal(2.5f, SavedDigRadius.Value);
		DigSettings.Flush();
	}

	[Fact]
	public void EveryEditIsRefusedWhileCustomisationIsOff()
	{
		AllowDigCustomization.Value = Toggle.Off;
		Assert.False(DigSettings.AdjustRadius(0.5f, float.PositiveInfinity));
		Assert.False(DigSettings.CycleShape());
		Assert.False(DigSettings.CycleMode());
		// The saved radius stays at its reset 0 after the refused edits.
		Assert.Equal(0f, SavedDigRadius.Value);
	}
}
