/*
 * Checks the HUD readouts: the dig status line with its hint, the size bar, the stamina warning
 * colour and DigHud.Describe. The status panel is expected to hide after its timeout. While Left
 * Alt is held the size bar shows, with its fill and blocked parts and their colours. Describe
 * reports why the equipped item does or does not dig and how far the last real hit was from the
 * preview.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static HearthBelow.HearthBelowPlugin;

namespace HearthBelow.Tests;

public class ReadoutTests : GameTest
{
	/// <summary>
	/// Strips rich-text tags such as colour tags, so the asserts compare only the visible text.
	/// </summary>
	private static string Plain(TMP_Text text) => System.Text.RegularExpressions.Regex.Replace(text.text, "<[^>]+>", "");

	private static Image BarImage(string name) =>
		Hud.instance.m_rootObject.transform.Find("HearthBelow_DigBar").gameObject.GetComponentsInChildren<Image>(true).First(i => i.name == name);

	[Fact]
	public void StatusLineHintAndTimeoutThenTheBarWhileTheModifierIsHeld()
	{
		DigPreview.Value = Toggle.On;
		Frames();
		TMP_Text[] status = Texts("HearthBelow_DigStatus");
		Assert.Equal("Antler pickaxe   |   Sphere   |   Gradual   |   3.2 m across, 1.0 m deep   |   5.4 m³   |   ~9 stamina", Plain(status[0]));
		Assert.Equal("Hold [Left Alt] to change the dig   [Num 5] preview on/off", status[1].text);
		// Moving time on by 3.5 seconds passes the status timeout; the next frame hides the panel.
		Time.RunFrame(3.5f);
		Frames();
		Assert.False(status[0].transform.parent.gameObject.activeSelf);

		SavedDigRadius.Value = 3f;
		Input.SetKey(KeyCode.LeftAlt, true);
		Frames(10);
		TMP_Text[] bar = Texts("HearthBelow_DigBar");
		Assert.True(bar[0].transform.parent.parent.gameObject.activeSelf);
		// The first and third labels are expected dim (red below 0.5) and the second and fourth
		// bright.
		Assert.Equal(new[] { true, false, true, false }, bar.Take(4).Select(t => t.color.r < 0.5f));
		// The fill ends where the blocked part begins, at 0.75 of the bar.
		Assert.Equal((0.75f, 0.75f), (BarImage("Fill").rectTransform.anchorMax.x, BarImage("Blocked").rectTransform.anchorMin.x));
		// Orange: the tool, not the server's cap, stops the size here.
		Assert.Equal(0.55f, BarImage("Fill").color.g);
		Assert.Equal("[1] shape   [2] mode   [wheel] Diameter", bar[6].text);
	}

	[Fact]
	public void StaminaTurnsRedWhenTheCutCostsMoreThanIsLeft()
	{
		World.Player.m_stamina = 5f;
		DigPreview.Value = Toggle.On;
		Frames();
		// With 5 stamina left against a cost of about 9, the separator before the stamina figure
		// turns red.
		Assert.EndsWith("<color=#D46A6A>|</color>   ~9 stamina", Texts("HearthBelow_DigStatus")[0].text);
	}

	[Fact]
	public void DescribeSaysWhyTheItemDigsAndHowFarTheLastHitWasFromThePreview()
	{
		World.Player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_name = "Club" } };
		// An item with no m_spawnOnHitTerrain prefab is reported as no dig tool.
		Assert.Contains("Equipped: Club - not a dig tool (no m_spawnOnHitTerrain prefab)", Digging.DigHud.Describe());
		World.Player.m_rightItem.m_shared.m_spawnOnHitTerrain = World.Add("vfx_hit");
		Assert.Contains("(m_spawnOnHitTerrain has no TerrainOp)", Digging.DigHud.Describe());

		World.Player.m_rightItem = World.Pickaxe;
		DigPreview.Value = Toggle.On;
		Frames();
		// A real hit at z 2.5 while the projector shows at z 2 is reported as 0.50 m off.
		Attack.SpawnOnHitTerrain(new Vector3(0f, 0f, 2.5f), World.Pickaxe.m_shared.m_spawnOnHitTerrain, World.Player);
		string report = Digging.DigHud.Describe();
		Assert.Contains("Equipped: Antler pickaxe - dig tool", report);
		Assert.Contains("Projector: showing at (0.00, 0.00, 2.00)", report);
		Assert.Contains("Last real hit (0.00, 0.00, 2.50), preview was off by 0.50m", report);
		Assert.Contains("tool tier cap 6.0m across", report);
	}
}
