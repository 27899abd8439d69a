/*
 * Checks what the plug-in's start leaves behind. The config file carries the default radius, and a
 * changed value can be read by a fresh ConfigFile on the same path. The set of Harmony-patched
 * methods is exact, a localisation token resolves, and the preview marker and status panel appear
 * once the preview is on.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static HearthBelow.HearthBelowPlugin;

namespace HearthBelow.Tests;

public class StartTests : GameTest
{
	[Fact]
	public void LoaderStartWritesConfigPatchesAddsWordsAndDrivesTheHud()
	{
		string path = Plugin.Config.ConfigFilePath;
		Assert.Contains("Carve Radius = 1.6", File.ReadAllText(path));

		DigSizeStep.Value = 2f;
		// A second ConfigFile on the same path reads 2, so a set value reaches the file.
		Assert.Equal(2f, new ConfigFile(path, false).Bind("1 - General", "Dig Size Step", 1f).Value);
		// Restored by hand, since GameTest.Dispose does not reset the step.
		DigSizeStep.Value = 1f;

		var patched = Harmony.GetAllPatchedMethods().Select(m => $"{m.DeclaringType!.Name}.{m.Name}").ToList();
		Assert.Equal(
			new[] { "Attack.SpawnOnHitTerrain", "FejdStartup.ShowConnectError", "ZInput.GetMouseScrollWheel", "ZNet.Disconnect", "ZNet.OnNewConnection", "ZNet.RPC_PeerInfo" },
			patched.Order());

		Assert.Equal("Dig preview on", Localization.instance.Localize("$hearthbelow_preview_on"));

		DigPreview.Value = Toggle.On;
		Frames();
		Assert.True(Marker.gameObject.activeSelf);
		Assert.NotNull(Hud.instance.m_rootObject.transform.Find("HearthBelow_DigStatus"));
	}
}
