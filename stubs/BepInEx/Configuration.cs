// Stand-in for the BepInEx mod loader's config files: entries bound by section and key, written as
// "[Section]" and "Key = Value" lines and read back from the same file when it is opened again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration;

public class ConfigFile
{
	private readonly Dictionary<(string, string), string> _saved = new();
	private readonly List<ConfigEntryBase> _entries = new();

	public ConfigFile(string configPath, bool saveOnInit)
	{
		ConfigFilePath = configPath;
		if (File.Exists(configPath)) Load();
		else if (saveOnInit) Save();
	}

	public string ConfigFilePath { get; }
	public bool SaveOnConfigSet { get; set; } = true;

	private void Load()
	{
		string section = "";
		foreach (string raw in File.ReadAllLines(ConfigFilePath))
		{
			string line = raw.Trim();
			if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
			else if (!line.StartsWith('#') && line.IndexOf('=') is var split and > 0)
				_saved[(section, line[..split].Trim())] = line[(split + 1)..].Trim();
		}
	}

	public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
	{
		// In this stub, binding the same section and key twice adds a second entry that is also
		// written on save, whereas BepInEx hands back the entry already bound.
		var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
		if (_saved.TryGetValue((section, key), out string text)) entry.SetSerializedValue(text);
		_entries.Add(entry);
		if (SaveOnConfigSet) Save();
		return entry;
	}

	public void Save()
	{
		var text = new StringBuilder();
		foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
		{
			text.AppendLine($"[{section.Key}]").AppendLine();
			foreach (ConfigEntryBase entry in section)
			{
				if (!string.IsNullOrEmpty(entry.Description)) text.AppendLine("## " + entry.Description);
				text.AppendLine($"{entry.Key} = {entry.GetSerializedValue()}").AppendLine();
			}
		}
		Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
		File.WriteAllText(ConfigFilePath, text.ToString());
	}
}

public abstract class ConfigEntryBase(ConfigFile configFile, string section, string key, string description)
{
	public ConfigFile ConfigFile { get; } = configFile;
	public string Section { get; } = section;
	public string Key { get; } = key;
	public string Description { get; } = description;

	public abstract string GetSerializedValue();
	public abstract void SetSerializedValue(string value);
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
	private T _value;

	internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
		: base(configFile, section, key, description)
	{
		_value = defaultValue;
	}

	public T Value
	{
		get => _value;
		// This stub saves on every set, even when the value is equal, and raises no SettingChanged
		// event. BepInEx returns early for an unchanged value and saves through that event.
		set
		{
			_value = value;
			if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
		}
	}

	public override string GetSerializedValue() => _value switch
	{
		float f => f.ToString(CultureInfo.InvariantCulture),
		Color c => string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(Mathf.Clamp01(v) * 255f)).ToString("X2"))),
		_ => _value?.ToString() ?? "",
	};

	// A value that does not parse leaves the entry as it was.
	public override void SetSerializedValue(string value)
	{
		try
		{
			_value = (T)Parse(value);
		}
		catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
		{
		}
	}

	private static object Parse(string value)
	{
		Type type = typeof(T);
		if (type == typeof(float)) return float.Parse(value, CultureInfo.InvariantCulture);
		if (type.IsEnum) return Enum.Parse(type, value, true);
		if (type == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
		if (type == typeof(Color))
		{
			float Channel(int i) => Convert.ToInt32(value.Substring(i * 2, 2), 16) / 255f;
			return new Color(Channel(0), Channel(1), Channel(2), value.Length >= 8 ? Channel(3) : 1f);
		}
		throw new ArgumentException($"No conversion for {type}");
	}
}

public readonly struct KeyboardShortcut
{
	private readonly KeyCode[] _modifiers;

	public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
	{
		MainKey = mainKey;
		_modifiers = modifiers;
	}

	public KeyCode MainKey { get; }
	public IEnumerable<KeyCode> Modifiers => _modifiers ?? [];

	public override string ToString() =>
		MainKey == KeyCode.None ? "" : string.Join(" + ", Modifiers.Prepend(MainKey));

	public static KeyboardShortcut Deserialize(string text)
	{
		KeyCode[] keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
			.Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
		return keys.Length == 0 ? new KeyboardShortcut(KeyCode.None) : new KeyboardShortcut(keys[0], keys[1..]);
	}
}
