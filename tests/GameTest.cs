using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HearthBelow.Digging;
using HearthBelow.Example;
using HearthBelow.Util;
using TMPro;
using UnityEngine;
using Xunit;
using static HearthBelow.HearthBelowPlugin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HearthBelow.Tests;

/// <summary>
/// The plug-in is started once per test run, as the loader starts it; each test gets a fresh world and leaves
/// the settings it changed as they were.
/// </summary>
public abstract class GameTest : IDisposable
{
	protected static readonly HearthBelowPlugin Plugin;
	protected readonly GameWorld World = new();

	static GameTest()
	{
		Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "hearthbelow-tests-" + Guid.NewGuid().ToString("N"));
		Plugin = new GameObject("BepInEx_Manager").AddComponent<HearthBelowPlugin>();
		Time.RunFrame(5f);
	}

	protected static void Frames(int count = 1)
	{
		for (int i = 0; i < count; i++) Time.RunFrame();
	}

	protected static void Tap(KeyCode key)
	{
		Input.SetKey(key, true);
		Frames();
		Input.SetKey(key, false);
		Frames();
	}

	protected static void Wheel(float notch)
	{
		ZInput.s_mouseScroll = notch;
		Frames();
		ZInput.s_mouseScroll = 0f;
		Frames(2);
	}

	protected static TMP_Text[] Texts(string panel) =>
		Hud.instance.m_rootObject.transform.Find(panel).gameObject.GetComponentsInChildren<TMP_Text>(true);

	protected static DigProjector Marker => Resources.FindObjectsOfTypeAll<DigProjector>().FirstOrDefault();

	/// <summary>ShaderLibrary keeps every answer for the process; tests that change the shaders start it afresh.</summary>
	protected static void ForgetShaders()
	{
		const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
		((IDictionary)typeof(ShaderLibrary).GetField("Cache", flags)!.GetValue(null)!).Clear();
		typeof(ShaderLibrary).GetField("_fromBundles", flags)!.SetValue(null, null);
	}

	public virtual void Dispose()
	{
		DigHud.Reset();
		World.Destroy();
		foreach (KeyCode key in Enum.GetValues<KeyCode>()) Input.SetKey(key, false);
		DigPreview.Value = Toggle.Off;
		AllowDigCustomization.Value = Toggle.On;
		SavedDigRadius.Value = 0f;
		SavedDigShape.Value = DigShape.Sphere;
		SavedDigMode.Value = DigStyle.Gradual;
		MessageHud.s_lastCenterMessage = "";
		Chat.instance = null;
		// Past the quiet time of every message.
		Time.RunFrame(5f);
	}
}
