// Plays the mod loader and the game around the plug-in: the loader adds it to a GameObject, the game runs
// frames while the player presses keys, turns the wheel and swings, then peers connect as the game connects
// them. Every line printed is what the plug-in's own code computed.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using HearthBelow;
using HearthBelow.Digging;
using HearthBelow.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Each run uses a new folder under the temp directory, so the plugin's config file does not exist
// yet and every entry starts at its default.
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "hearthbelow-example-" + Guid.NewGuid().ToString("N"));
// The world is built first, because the plugin's Awake adds words to Localization.instance and its
// Update acts on Player.m_localPlayer, which the world's constructor sets.
var world = new GameWorld();
// Adding the component runs its Awake, as the loader would, which binds the config, adds the words
// and applies the patches.
new GameObject("BepInEx_Manager").AddComponent<HearthBelowPlugin>();
// The world has been up for a few seconds before the player starts.
Time.RunFrame(5f);

Step("Press the preview toggle key", () => Tap(KeyCode.Keypad5));
Step("Hold the controls modifier", () => Hold(KeyCode.LeftAlt, true));
// Each call prints how far the game's zoom moved. A 0.1 notch that reaches the game lowers
// m_distance by 1.0, clamped to between 1 and 8, so from 4 it goes to 3, 2, 1 and 1. A notch that
// the dig controls take prints 0.0.
for (int notch = 0; notch < 4; notch++) Step("Turn the wheel up a notch", () => Wheel(0.1f));
Step("Turn the wheel down a notch", () => Wheel(-0.1f));
Step("Press the shape key", () => Tap(KeyCode.Alpha1));
Step("Press the mode key", () => Tap(KeyCode.Alpha2));
Step("Release the modifier", () => Hold(KeyCode.LeftAlt, false));
Step("Swing once", () =>
{
	// This casts the same ray that MeleeAim.Predict does. With the player at the origin, the ray
	// starts at height 1 and runs along (0, -0.447, 0.894). It meets the ground's top face at y =
	// 0 after about 2.24 m, within the 2.5 m range, at (0, 0, 2).
	Attack attack = world.Pickaxe.m_shared.m_attack;
	Vector3 origin = world.Player.transform.position + Vector3.up * attack.m_attackHeight;
	Physics.Raycast(origin, world.Player.GetLookDir(), out RaycastHit hit, attack.m_attackRange, LayerMask.GetMask("terrain"));
	// The call is made directly rather than through an attack, and the patch on it records this
	// point as the last hit.
	Attack.SpawnOnHitTerrain(hit.point, world.Pickaxe.m_shared.m_spawnOnHitTerrain, world.Player);
	Frames(1);
});

Console.WriteLine("== DigHud.Describe()");
Console.WriteLine(DigHud.Describe());
Connect();
return;

void Frames(int count)
{
	for (int i = 0; i < count; i++) Time.RunFrame();
}

// The key is down for exactly one frame, then two idle frames pass before Step reads the Hud.
void Tap(KeyCode key)
{
	Input.SetKey(key, true);
	Frames(1);
	Input.SetKey(key, false);
	Frames(2);
}

void Hold(KeyCode key, bool held)
{
	Input.SetKey(key, held);
	Frames(2);
}

void Wheel(float notch)
{
	float zoom = world.Camera.m_distance;
	// The scroll value holds for one frame only and is then zeroed, so each call is a single
	// notch.
	ZInput.s_mouseScroll = notch;
	Frames(1);
	ZInput.s_mouseScroll = 0f;
	Frames(2);
	Console.WriteLine($"  (the game's camera zoom moved by {world.Camera.m_distance - zoom:0.0})");
}

void Step(string what, Action act)
{
	Console.WriteLine("== " + what);
	act();
	// The message is cleared after printing, so it appears only under the step that raised it.
	if (MessageHud.s_lastCenterMessage != "") Console.WriteLine("  message: " + MessageHud.s_lastCenterMessage);
	MessageHud.s_lastCenterMessage = "";

	Transform hud = Hud.instance.m_rootObject.transform;
	if (hud.Find("HearthBelow_DigStatus") is { } status && status.gameObject.activeSelf)
	{
		TMP_Text[] lines = status.gameObject.GetComponentsInChildren<TMP_Text>(true);
		Console.WriteLine("  status: " + Regex.Replace(lines[0].text, "<[^>]+>", ""));
		if (lines[1].text != "") Console.WriteLine("  hint: " + lines[1].text);
	}
	if (hud.Find("HearthBelow_DigBar") is { } bar && bar.gameObject.activeSelf)
	{
		// A chip counts as lit when its red channel is above 0.5, and a lit chip prints in
		// brackets.
		string chips = string.Join(" ", bar.gameObject.GetComponentsInChildren<Image>(true).Where(i => i.name == "Chip")
			.Select(i => (i.GetComponentInChildren<TMP_Text>().text, lit: i.color.r > 0.5f))
			.Select(c => c.lit ? $"[{c.text}]" : c.text));
		Image[] track = bar.gameObject.GetComponentsInChildren<Image>(true);
		Image fill = track.First(i => i.name == "Fill");
		Image blocked = track.First(i => i.name == "Blocked");
		TMP_Text[] texts = bar.gameObject.GetComponentsInChildren<TMP_Text>(true);
		// The fill and blocked positions print as percentages of the bar's width, taken from their
		// anchors.
		Console.WriteLine($"  bar: {chips} | {texts[4].text} {fill.rectTransform.anchorMax.x:P0} full"
			+ (blocked.gameObject.activeSelf ? $", blocked from {blocked.rectTransform.anchorMin.x:P0}" : "")
			+ $" | {texts[5].text} | {texts[6].text}");
	}
	// FindObjectsOfTypeAll also returns inactive objects, which is why activeSelf is checked next.
	DigProjector marker = Resources.FindObjectsOfTypeAll<DigProjector>().FirstOrDefault();
	if (marker != null && marker.gameObject.activeSelf)
	{
		LineRenderer outline = marker.GetComponent<LineRenderer>();
		Console.WriteLine($"  marker: at {marker.transform.position}, radius {marker.Radius:0.0}, {(marker.Square ? "square" : "round")}, "
			+ $"outline point {outline.GetPosition(0)}, material {marker.MaterialSource}");
	}
	string[] config = File.ReadAllLines(HearthBelowPlugin.ConfigFile.ConfigFilePath);
	// This prints the Key = Value lines from the [4 - Saved] header onward, which shows what the
	// plugin has written to disk so far.
	Console.WriteLine("  saved: " + string.Join(", ", config.SkipWhile(l => l != "[4 - Saved]").Where(l => l.Contains(" = "))));
}

void Connect()
{
	// The client session starts first, so the server is the one ZNet.instance names.
	ZNet client = world.Add("Client").AddComponent<ZNet>();
	ZNet server = world.Add("Server").AddComponent<ZNet>();
	server.m_isServer = true;

	Console.WriteLine("== A client of this build connects");
	(ZRpc serverEnd, ZRpc clientEnd) = ZRpc.Connect("server", "client-a");
	var peer = new ZNetPeer(serverEnd);
	server.OnNewConnection(peer);
	client.OnNewConnection(new ZNetPeer(clientEnd));
	// "admitted" reads whether m_uid is non-zero, and "validated" reads whether RpcHandlers listed
	// the server's end of the link.
	Console.WriteLine($"  admitted: {peer.m_uid != 0}, validated: {RpcHandlers.ValidatedPeers.Contains(serverEnd)}");
	server.Disconnect(peer);
	Console.WriteLine($"  after it disconnects, validated: {RpcHandlers.ValidatedPeers.Contains(serverEnd)}");

	Console.WriteLine("== A client of another build (0.5.0) connects");
	(ZRpc oldEnd, ZRpc oldClient) = ZRpc.Connect("server", "client-b");
	oldClient.Register<int>("Error", (_, code) => Console.WriteLine($"  the server sent it error {code}"));
	var oldPeer = new ZNetPeer(oldEnd);
	server.OnNewConnection(oldPeer);
	// The version 0.5.0 differs from the plugin's 0.6.1, so the version handler sets
	// ConnectionError and does not list this peer.
	oldClient.Invoke("HearthBelow_VersionCheck", Package(p => p.Write("0.5.0")));
	oldClient.Invoke("PeerInfo", Package(p => p.Write(42L)));
	Console.WriteLine($"  admitted: {oldPeer.m_uid != 0}");

	Console.WriteLine("== This client connects to a server of another build (0.7.0), which refuses it");
	(ZRpc otherServer, ZRpc toOther) = ZRpc.Connect("server-c", "client");
	// This server answers any PeerInfo with ErrorVersion, and its 0.7.0 version message is sent
	// before the client side of the link is set up.
	otherServer.Register<ZPackage>("PeerInfo", (rpc, _) => rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion));
	otherServer.Invoke("HearthBelow_VersionCheck", Package(p => p.Write("0.7.0")));
	client.OnNewConnection(new ZNetPeer(toOther));
	FejdStartup menu = world.Add("StartMenu").AddComponent<FejdStartup>();
	menu.m_connectionFailedPanel = world.Add("ConnectionFailed");
	menu.m_connectionFailedPanel.SetActive(false);
	menu.m_connectionFailedError = world.Add("Error").AddComponent<TextMeshProUGUI>();
	menu.ShowConnectError();
	// Newlines print as " / " so that the whole error screen fits on one line.
	Console.WriteLine("  error screen: " + menu.m_connectionFailedError.text.Replace("\n", " / "));
}

static ZPackage Package(Action<ZPackage> write)
{
	var package = new ZPackage();
	write(package);
	return package;
}
