/*
 * Serves as the mod's entry point, which the mod loader adds to a GameObject. Awake binds every
 * setting in four sections, registers the display strings and applies all Harmony patches in the
 * assembly. After that, each frame hands the local player, if there is one, to DigHud.Update, and
 * destroying the plugin resets DigHud. The settings are public static entries that the rest of the
 * mod reads. The Saved section holds the player's own radius, shape and mode, apart from the
 * defaults in section 1. The constants name the plugin to the loader and give the version that the
 * version check compares.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using HearthBelow.Digging;
using UnityEngine;

namespace HearthBelow;

/// <summary>
/// The loader identifies the plugin by ModGUID, and the same string names the Harmony instance
/// below.
/// </summary>
[BepInPlugin(ModGUID, ModName, ModVersion)]
public class HearthBelowPlugin : BaseUnityPlugin
{
	public const string ModName = "HearthBelow";
	/// <summary>
	/// RpcHandlers compares this string with the peer's string exactly, so any difference at all
	/// counts as another version.
	/// </summary>
	public const string ModVersion = "0.6.1";
	public const string ModGUID = "hearthbelow";

	/// <summary>
	/// This is written to the config by name, Off or On.
	/// </summary>
	public enum Toggle
	{
		Off = 0,
		On = 1,
	}

	public enum DigShape
	{
		Sphere,
		Cube,
	}

	public enum DigStyle
	{
		Gradual,
		Blast,
	}

	/// <summary>
	/// It is created once when the class loads and is shared by all of the mod's code, including
	/// the version check.
	/// </summary>
	public static readonly ManualLogSource HearthBelowLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);

	/// <summary>The line the connection-failed screen adds when the version check fails.</summary>
	public static string ConnectionError = "";

	/// <summary>
	/// It is kept static so that code outside the plugin instance can reach the file, as the
	/// example does when it reads the file's path.
	/// </summary>
	public static ConfigFile ConfigFile;

	public static ConfigEntry<Toggle> VoxelDigging;
	public static ConfigEntry<Toggle> AllowDigCustomization;
	public static ConfigEntry<float> CarveRadius;
	public static ConfigEntry<DigShape> CarveShape;
	public static ConfigEntry<DigStyle> DigMode;
	public static ConfigEntry<float> DigDepthPerHit;
	public static ConfigEntry<float> MaxPlayerCarveRadius;
	public static ConfigEntry<float> DigSizeStep;
	public static ConfigEntry<float> DigYieldScaling;
	public static ConfigEntry<float> RadiusCostScaling;

	public static ConfigEntry<Toggle> DigPreview;
	public static ConfigEntry<Toggle> DigPreviewHideRunning;
	public static ConfigEntry<Toggle> DigPreviewFill;
	public static ConfigEntry<Toggle> DigPreviewOutline;
	public static ConfigEntry<Toggle> DigPreviewImpact;
	public static ConfigEntry<Color> DigPreviewColor;
	public static ConfigEntry<Color> DigPreviewOutlineColor;
	public static ConfigEntry<float> DigPreviewWidth;
	public static ConfigEntry<float> DigPreviewFillCenterAlpha;
	public static ConfigEntry<float> DigPreviewFillEdgeAlpha;
	public static ConfigEntry<float> DigPreviewImpactSize;
	public static ConfigEntry<float> DigReadoutTimeout;
	public static ConfigEntry<Toggle> DigReadoutToolName;

	public static ConfigEntry<KeyboardShortcut> DigPreviewToggleKey;
	public static ConfigEntry<KeyboardShortcut> DigControlsModifier;
	public static ConfigEntry<KeyboardShortcut> DigShapeKey;
	public static ConfigEntry<KeyboardShortcut> DigModeKey;

	/// <summary>
	/// These hold the player's own choices, stored apart from the defaults in section 1, and a
	/// saved radius of 0 means the player has not chosen one.
	/// </summary>
	public static ConfigEntry<float> SavedDigRadius;
	public static ConfigEntry<DigShape> SavedDigShape;
	public static ConfigEntry<DigStyle> SavedDigMode;

	private readonly Harmony _harmony = new(ModGUID);

	private void Awake()
	{
		ConfigFile = Config;
		// Binding with saving paused writes the file once, not once per entry.
		Config.SaveOnConfigSet = false;

		// Bind gives the value already saved in the file under this section and key if there is
		// one, and otherwise the default shown.
		VoxelDigging = Config.Bind("1 - General", "Voxel Digging", Toggle.On, "Dig tools carve the ground.");
		AllowDigCustomization = Config.Bind("1 - General", "Allow Dig Customization", Toggle.On, "Players may change their own dig size, shape and mode; off, everyone digs with the defaults below.");
		CarveRadius = Config.Bind("1 - General", "Carve Radius", 1.6f, "Default radius of a cut, in metres.");
		CarveShape = Config.Bind("1 - General", "Carve Shape", DigShape.Sphere, "Default shape of a cut.");
		DigMode = Config.Bind("1 - General", "Dig Mode", DigStyle.Gradual, "Default mode: Gradual takes a layer per hit, Blast the whole shape.");
		DigDepthPerHit = Config.Bind("1 - General", "Dig Depth Per Hit", 0.5f, "Depth a Gradual hit takes, in metres (0.25 to 2).");
		MaxPlayerCarveRadius = Config.Bind("1 - General", "Max Player Carve Radius", 4f, "Largest radius a player may choose (1 to 8).");
		DigSizeStep = Config.Bind("1 - General", "Dig Size Step", 1f, "How much one wheel step changes the size across, in metres.");
		DigYieldScaling = Config.Bind("1 - General", "Dig Yield Scaling", 1f, "How strongly a cut larger than the default raises its yield (0 for none).");
		RadiusCostScaling = Config.Bind("1 - General", "Radius Cost Scaling", 1f, "How strongly a cut's size scales its stamina cost (0 for none).");

		// The preview starts off, and the toggle key bound below switches it.
		DigPreview = Config.Bind("2 - Preview", "Dig Preview", Toggle.Off, "Show where the next swing will dig.");
		DigPreviewHideRunning = Config.Bind("2 - Preview", "Hide While Running", Toggle.On, "Hide the preview while running.");
		DigPreviewFill = Config.Bind("2 - Preview", "Fill", Toggle.On, "Draw the marker's translucent fill.");
		DigPreviewOutline = Config.Bind("2 - Preview", "Outline", Toggle.On, "Draw the marker's outline.");
		DigPreviewImpact = Config.Bind("2 - Preview", "Impact Mark", Toggle.On, "Draw the small mark at the centre of the cut.");
		DigPreviewColor = Config.Bind("2 - Preview", "Fill Color", Color.white, "Tint of the fill.");
		DigPreviewOutlineColor = Config.Bind("2 - Preview", "Outline Color", Color.white, "Colour of the outline and the centre mark.");
		DigPreviewWidth = Config.Bind("2 - Preview", "Outline Width", 0.06f, "Width of the outline, in metres.");
		DigPreviewFillCenterAlpha = Config.Bind("2 - Preview", "Fill Center Alpha", 0.1f, "Opacity of the fill at its centre.");
		DigPreviewFillEdgeAlpha = Config.Bind("2 - Preview", "Fill Edge Alpha", 0.42f, "Opacity of the fill at its edge.");
		DigPreviewImpactSize = Config.Bind("2 - Preview", "Impact Mark Size", 0.14f, "Size of the centre mark, in metres.");
		DigReadoutTimeout = Config.Bind("2 - Preview", "Readout Timeout", 3f, "Seconds the readout stays after it changes (0 or less: always).");
		DigReadoutToolName = Config.Bind("2 - Preview", "Readout Tool Name", Toggle.On, "Start the readout with the tool's name.");

		// Each of these defaults is a single key with no modifiers.
		DigPreviewToggleKey = Config.Bind("3 - Controls", "Preview Toggle Key", new KeyboardShortcut(KeyCode.Keypad5), "Turns the preview on and off.");
		DigControlsModifier = Config.Bind("3 - Controls", "Dig Controls Modifier", new KeyboardShortcut(KeyCode.LeftAlt), "Hold to change the dig: the wheel resizes it.");
		DigShapeKey = Config.Bind("3 - Controls", "Shape Key", new KeyboardShortcut(KeyCode.Alpha1), "With the modifier held, switches sphere and cube.");
		DigModeKey = Config.Bind("3 - Controls", "Mode Key", new KeyboardShortcut(KeyCode.Alpha2), "With the modifier held, switches Gradual and Blast.");

		SavedDigRadius = Config.Bind("4 - Saved", "Radius", 0f, "Your chosen radius; 0 until you choose one.");
		SavedDigShape = Config.Bind("4 - Saved", "Shape", DigShape.Sphere, "Your chosen shape.");
		SavedDigMode = Config.Bind("4 - Saved", "Mode", DigStyle.Gradual, "Your chosen mode.");

		// This writes every bound entry in one pass. Turning saving back on afterwards makes each
		// later Value set write the file at once, so the player's choices are stored as they are
		// made.
		Config.Save();
		Config.SaveOnConfigSet = true;

		// The words go in before patching, and they use Localization.instance, which must already
		// exist when Awake runs.
		AddWords();
		// This applies every Harmony patch class in this assembly, such as the scroll patch and
		// the terrain-hit patch.
		_harmony.PatchAll(Assembly.GetExecutingAssembly());
	}

	private static void AddWords()
	{
		Localization localization = Localization.instance;
		localization.AddWord("hearthbelow_preview_on", "Dig preview on");
		localization.AddWord("hearthbelow_preview_off", "Dig preview off");
		localization.AddWord("hearthbelow_dig_locked", "Dig settings are locked on this server");
		localization.AddWord("hearthbelow_dig_tool_capped", "This tool can't dig any wider");
		localization.AddWord("hearthbelow_dig_hint", "[$0] shape   [$1] mode   [wheel] $2");
		localization.AddWord("hearthbelow_dig_hold", "Hold [$0] to change the dig   [$1] preview on/off");
		localization.AddWord("hearthbelow_shape_sphere", "Sphere");
		localization.AddWord("hearthbelow_shape_cube", "Cube");
		localization.AddWord("hearthbelow_mode_gradual", "Gradual");
		localization.AddWord("hearthbelow_mode_blast", "Blast");
		localization.AddWord("hearthbelow_dig_diameter", "Diameter");
		localization.AddWord("hearthbelow_dig_edge", "Edge");
	}

	private void Update()
	{
		// DigHud gets no update until the game sets a local player, and none after the game clears
		// it again.
		if (Player.m_localPlayer != null) DigHud.Update(Player.m_localPlayer);
	}

	/// <summary>
	/// DigHud's state is cleared when the plugin goes away.
	/// </summary>
	private void OnDestroy() => DigHud.Reset();
}
