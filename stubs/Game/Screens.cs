// Stand-in for the game's screens and text: the in-game Hud, centre messages, the screens that take the
// player's input (each closed until the host opens it), the word table and the mouse wheel.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

public class Hud : MonoBehaviour
{
	public static Hud instance { get; private set; }

	public GameObject m_rootObject;
	public TMP_Text m_hoverName;

	private void Awake() => instance = this;
}

public static class MessageHud
{
	public enum MessageType
	{
		TopLeft = 1,
		Center = 2,
	}

	// Host-side: the last centre message, in the player's words.
	public static string s_lastCenterMessage = "";

	internal static void ShowMessage(MessageType type, string text)
	{
		if (type == MessageType.Center) s_lastCenterMessage = Localization.instance.Localize(text);
	}
}

public static class Menu
{
	public static bool s_visible;
	public static bool IsVisible() => s_visible;
}

public static class TextInput
{
	public static bool s_visible;
	public static bool IsVisible() => s_visible;
}

public static class Minimap
{
	public static bool s_open;
	public static bool IsOpen() => s_open;
}

public static class InventoryGui
{
	public static bool s_visible;
	public static bool IsVisible() => s_visible;
}

public class Chat
{
	public static Chat instance;
	public bool m_focused;
	public bool HasFocus() => m_focused;
}

public class Localization
{
	private static readonly Regex Word = new(@"\$([A-Za-z0-9_]+)");
	private readonly Dictionary<string, string> _words = new();

	public static Localization instance { get; } = new();

	public void AddWord(string key, string value) => _words[key] = value;

	// Replaces each $word it knows; the rest stay as they are.
	public string Localize(string text) =>
		Word.Replace(text, m => _words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public static class ZInput
{
	// Host-side: how far the mouse wheel turned this frame.
	public static float s_mouseScroll;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public static float GetMouseScrollWheel() => s_mouseScroll;
}
