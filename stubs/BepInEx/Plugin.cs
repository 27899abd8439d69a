// Stand-in for the BepInEx mod loader's plug-in base: the metadata attribute, the config folder and the
// per-plug-in config file and log that the loader hands each plug-in.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin(string GUID, string Name, string Version) : Attribute
{
	public string GUID { get; } = GUID;
	public string Name { get; } = Name;
	public string Version { get; } = Version;
}

public static class Paths
{
	// Settable here so that the host can point it at a folder of its own.
	public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
	protected BaseUnityPlugin()
	{
		var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
		Logger = Logging.Logger.CreateLogSource(info.Name);
		Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
	}

	public ConfigFile Config { get; }
	protected ManualLogSource Logger { get; }
}
