/*
 * Each frame, Update works out from the player's state and the plugin's config whether the dig
 * preview is active. While it is, it places a terrain projector at the predicted swing point and
 * drives two fading HUD panels: a settings bar shown only while the modifier chord is held, and a
 * one-line readout. Scroll arrives from outside through ConsumeScroll, collects in _pendingScroll,
 * and StepSize turns it into radius steps only while the modifier is held. The tool's radius cap
 * is refreshed at the top of each Update, so Shown, ToolCapped, StepSize and RefreshBar all read
 * the same frame's limit. The projector and panels are created lazily when first needed, and Reset
 * tears them down.
 */
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using HearthBelow.Patches;
using HearthBelow.Util;

namespace HearthBelow.Digging;

// The dig preview and the on-screen readout.
//
// The projector draws its segments with the line prefab of one of Valheim's own CircleProjectors, found on the
// player's place marker or, failing that, anywhere among the loaded objects.
//
// Hold the modifier to change how a hit carves terrain. Reshaping is deliberately behind the key, so ordinary
// scrolling is left to the game.
public static class DigHud
{
    #region Layout

    /// <summary>
    /// Alpha units per second for Fade's MoveTowards, so a full fade from 0 to 1 takes 1/8 = 0.125
    /// s.
    /// </summary>
    private const float FadeSpeed = 8f;
    /// <summary>
    /// Minimum unscaled seconds between radius steps, which allows at most 20 steps a second.
    /// </summary>
    private const float ScrollRepeatDelay = 0.05f;
    /// <summary>
    /// Both panels are anchored at bottom centre with a bottom pivot, so the readout spans y 208 to
    /// 266 and the bar spans 280 to 402, leaving 14 units between them.
    /// </summary>
    private const float StatusY = 208f;
    private const float StatusWidth = 900f;
    private const float StatusHeight = 58f;
    /// <summary>
    /// Chips sit at x ±84 and are 160 wide, so together they span -164 to 164, inside the bar's
    /// half-width of 180.
    /// </summary>
    private const float BarWidth = 360f;
    private const float BarHeight = 122f;
    /// <summary>
    /// Used as the readout text's upward offset inside the status panel.
    /// </summary>
    private const float BlockGap = 14f;
    private const float BarY = 280f;

    #endregion

    #region Colours

    /// <summary>
    /// Colour of a selected chip, and of the radius fill while the tool cap is not the limit.
    /// </summary>
    private static readonly Color ChipOn = new(0.85f, 0.72f, 0.42f, 0.95f);
    private static readonly Color ChipOff = new(0.12f, 0.12f, 0.12f, 0.7f);
    private static readonly Color TextOn = new(0.1f, 0.09f, 0.07f, 1f);
    private static readonly Color TextOff = new(0.82f, 0.8f, 0.75f, 1f);
    /// <summary>
    /// Colour of the small hint lines under the bar and the readout.
    /// </summary>
    private static readonly Color Dim = new(0.7f, 0.68f, 0.63f, 0.9f);

    // The radius bar: a framed groove with the fill inset inside the frame. When the tool cannot reach our own
    // maximum, the part it cannot reach is shaded so the limit reads at a glance.
    private static readonly Color FillCapped = new(0.86f, 0.55f, 0.25f, 1f);
    /// <summary>
    /// Translucent red shading over the groove, running from the tool's cap to the right end.
    /// </summary>
    private static readonly Color Blocked = new(0.85f, 0.29f, 0.24f, 0.55f);
    private static readonly Color TrackGroove = new(0.04f, 0.04f, 0.04f, 0.9f);
    private static readonly Color TrackFrame = new(0.62f, 0.58f, 0.5f, 0.85f);

    #endregion

    #region Projector

    private static DigProjector _projector;                 // our projector; created on demand
    private static bool _projectorFailed;                   // no usable line material; stays off for the session

    /// <summary>
    /// Written by FindSegmentSource on each lookup; read only by the debug log and Describe.
    /// </summary>
    private static string _projectorSource = "(not looked up yet)"; // where the segments came from, for the log

    #endregion

    #region UI

    private static CanvasGroup _bar;                        // the toggles and the size row
    private static CanvasGroup _status;                     // the one readout line that fades

    /// <summary>
    /// All UI references stay null until EnsureUi builds the panels, so every setter below checks
    /// for null first.
    /// </summary>
    private static Image _shapeSphere, _shapeCube;
    private static Image _modeGradual, _modeBlast;
    private static Image _radiusFill, _radiusBlocked;
    private static TMP_Text _shapeSphereText, _shapeCubeText, _modeGradualText, _modeBlastText;
    private static TMP_Text _radiusText, _radiusLabel, _hintText, _statusText, _statusHint;

    /// <summary>
    /// Raw wheel delta added by ConsumeScroll. It is cleared when a step fires, when the modifier
    /// is released and when the preview goes inactive.
    /// </summary>
    private static float _pendingScroll;
    /// <summary>
    /// Kept in unscaled time so the repeat delay is unaffected by the game's time scale.
    /// </summary>
    private static float _lastScrollStep;
    /// <summary>
    /// Separate timestamps per reason, so a recent "locked" message does not hold back the tool-cap
    /// message.
    /// </summary>
    private static float _lastLockedMessage;
    private static float _lastToolCapMessage;
    /// <summary>
    /// Starts empty, so the first non-empty readout counts as a change and restarts the timeout.
    /// </summary>
    private static string _lastStatus = "";                 // the last text shown, to catch changes

    // Last drawn, so the held state does not resize identical geometry every frame. -1 is not a fill the bars draw.
    private static float _barFill = -1f, _barBlocked = -1f;

    #endregion

    #region State

    /// <summary>
    /// Only written when a prediction succeeds; when it fails, the projector is hidden rather than
    /// left at a stale point.
    /// </summary>
    private static Vector3 _aimPoint;
    private static Vector3 _aimNormal = Vector3.up;
    /// <summary>
    /// Starts infinite so ToolCapped is false before the first Update. It is reassigned every
    /// Update, from a null tool whenever the preview is off.
    /// </summary>
    private static float _radiusCap = float.PositiveInfinity;
    /// <summary>
    /// The previous frame's previewActive, used to catch the frame on which the preview comes up.
    /// </summary>
    private static bool _wasActive;

    // Clamped to the tool, for display and for the projector.
    private static DigProfile Shown => ToolLimits.Clamp(DigSettings.Current, _radiusCap);

    // Pinned at the ceiling by the tool rather than by our own maximum. Orange is the answer to "why won't it get
    // bigger" and it explains the scroll loop letting go at the same point.
    private static bool ToolCapped
        => _radiusCap < DigSettings.MaxRadius && Shown.Radius >= _radiusCap - 0.001f;

    // The wheel is read only while the modifier is held, so the game's own scrolling is untouched otherwise.
    public static bool WantsScroll { get; private set; }

    /// <summary>
    /// Adds rather than replaces, so deltas from several calls between Updates sum into one total.
    /// </summary>
    public static void ConsumeScroll(float delta) => _pendingScroll += delta;

    #endregion

    #region Input

    /// <summary>
    /// -99 puts the start far enough back that the readout is hidden until the preview first
    /// activates.
    /// </summary>
    private static float _statusShownAt = -99f;             // so the readout surfaces the frame the preview comes up

    #endregion

    #region Lifecycle

    /// <summary>
    /// Settings are flushed before anything is destroyed. Clearing _projectorFailed lets the next
    /// EnsureProjector search for a line material again. The cached bar fills go back to -1 so a
    /// rebuilt bar redraws them.
    /// </summary>
    public static void Reset()
    {
        DigSettings.Flush();
        if (_projector != null) Object.Destroy(_projector.gameObject);
        if (_bar != null) Object.Destroy(_bar.gameObject);
        if (_status != null) Object.Destroy(_status.gameObject);
        _projector = null;
        _bar = null;
        _status = null;
        _projectorFailed = false;
        _wasActive = false;
        _barFill = -1f;
        _barBlocked = -1f;
        WantsScroll = false;
        _pendingScroll = 0f;
    }

    /// <summary>
    /// The order matters: toggle key, then activity checks, then input, projector, UI build,
    /// readout text, and finally the fades, which use the timestamp RefreshStatus may have just
    /// reset.
    /// </summary>
    public static void Update(Player player)
    {
        // The toggle works whenever a dig tool is in hand and no UI has focus, even while voxel
        // digging itself is off.
        if (DigSettings.EquippedDigTool(player) != null && !InputBlocked() && Down(HearthBelowPlugin.DigPreviewToggleKey.Value))
        {
            bool on = !HearthBelowPlugin.DigPreview.IsOn();
            HearthBelowPlugin.DigPreview.Value = on.ToToggle();
            player.Message(MessageHud.MessageType.Center, on ? "$hearthbelow_preview_on" : "$hearthbelow_preview_off");
        }

        var digging = HearthBelowPlugin.VoxelDigging.IsOn();
        var previewing = digging && HearthBelowPlugin.DigPreview.IsOn();

        // The tool is only looked up while previewing, so with the preview off the cap comes from
        // a null tool.
        var tool = previewing
            ? DigSettings.EquippedDigTool(player)
            : null;
        _radiusCap = ToolLimits.Radius(tool);

        // Running hides the preview only when that option is on.
        bool hidden = HearthBelowPlugin.DigPreviewHideRunning.IsOn() && player.IsRunning();
        bool previewActive = tool != null && !player.IsDead() && !player.InPlaceMode() && !InputBlocked() && !hidden;
        // Held can only be true while the preview is active, so the chord does nothing with the
        // preview hidden.
        bool held = previewActive && Held(HearthBelowPlugin.DigControlsModifier.Value);

        // With customization locked the wheel is not claimed, so it stays with the game even while
        // the chord is held.
        WantsScroll = held && DigSettings.CustomizationAllowed;

        // On the rising edge the readout timer restarts, so the readout shows for a full timeout
        // after the preview comes up.
        if (previewActive && !_wasActive)
        {
            _statusShownAt = Time.time;
        }
        _wasActive = previewActive;

        // When inactive, any leftover scroll is dropped and both panels fade out.
        if (!previewActive)
        {
            _pendingScroll = 0f;
            DigSettings.Flush();
            ShowProjector(false);
            Fade(_bar, false);
            Fade(_status, false);
            return;
        }

        if (held)
        {
            HandleInput();
        }
        else
        {
            // Dropping the modifier mid-step must not turn the leftover scroll into a resize later.
            _pendingScroll = 0f;
            DigSettings.Flush();
        }

        // EnsureUi runs before RefreshStatus, so the readout gets its text on the same frame the
        // panels are built.
        UpdateProjector(player, tool, held);
        EnsureUi();
        RefreshStatus(tool, held);

        // The readout stays up while the modifier is held, or for the timeout after its text last changed.
        float timeout = HearthBelowPlugin.DigReadoutTimeout.Value;
        // Example: a timeout of 3 with text that last changed at t=10 keeps the readout up until
        // t=13. A timeout of 0 or less keeps it up for as long as the preview is active.
        bool statusVisible = held || timeout <= 0f || Time.time - _statusShownAt < timeout;

        Fade(_bar, held);
        Fade(_status, statusVisible);

        // The bar only refreshes while held, so as it fades out it keeps its last values.
        if (held) RefreshBar();
    }

    // Chat, a menu, a text prompt, the map or the inventory.
    private static bool InputBlocked()
    {
        // Any one of these open counts as blocked for both the toggle key and the preview.
        if (Menu.IsVisible() || TextInput.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible())
            return true;

        return Chat.instance != null && Chat.instance.HasFocus();
    }

    #endregion

    #region Reporting

    /// <summary>
    /// Builds a multi-line diagnostic report for the local player: settings, why the right-hand
    /// item does or does not count as a dig tool, projector state, attack geometry, the last real
    /// hit and current dig values.
    /// </summary>
    public static string Describe()
    {
        var player = Player.m_localPlayer;
        if (player == null)
            return "No local player.";

        var sb = new StringBuilder();
        sb.AppendLine($"Voxel Digging: {HearthBelowPlugin.VoxelDigging.Value}, Dig Preview: {HearthBelowPlugin.DigPreview.Value}");

        // The three "not a dig tool" branches are checked in order, so the first missing link is
        // the one reported.
        var right = player.GetRightItem();
        var toolName = right?.m_shared != null
            ? Localization.instance.Localize(right.m_shared.m_name)
            : "(nothing)";
        if (right?.m_shared == null)
            sb.AppendLine($"Equipped: {toolName} - not a dig tool (nothing in the right hand)");
        else if (right.m_shared.m_spawnOnHitTerrain == null)
            sb.AppendLine($"Equipped: {toolName} - not a dig tool (no m_spawnOnHitTerrain prefab)");
        else if (right.m_shared.m_spawnOnHitTerrain.GetComponentInChildren<TerrainOp>(true) == null)
            sb.AppendLine($"Equipped: {toolName} - not a dig tool (m_spawnOnHitTerrain has no TerrainOp)");
        else
            sb.AppendLine($"Equipped: {toolName} - dig tool");

        sb.AppendLine($"Blocked by UI: {InputBlocked()}, dead: {player.IsDead()}, place mode: {player.InPlaceMode()}");
        // Three states: the lookup failed, the projector has not been created yet, or it exists
        // and its position, normal and sources are listed.
        sb.AppendLine(_projectorFailed ? $"Projector: no usable line material, source {_projectorSource}"
            : _projector == null ? "Projector: not created yet"
            : $"Projector: {(_projector.gameObject.activeSelf ? "showing" : "hidden")} at {_projector.transform.position}, normal {_projector.Normal}, source {_projectorSource}, material {_projector.MaterialSource}");

        var attack = right?.m_shared?.m_attack;
        if (attack != null)
        {
            sb.AppendLine($"Attack: range {attack.m_attackRange:0.0} from height {attack.m_attackHeight:0.0}, offset {attack.m_attackOffset:0.0}, rayWidth {attack.m_attackRayWidth:0.00}, angle {attack.m_attackAngle:0}, maxYAngle {attack.m_maxYAngle:0}");
            // Only measured while the projector is showing, since its position is stale otherwise.
            if (_projector != null && _projector.gameObject.activeSelf)
                sb.AppendLine($"Aim is {Vector3.Distance(AttackOrigin(player, attack), _projector.transform.position):0.00}m from the attack origin");
        }

        // Compares the patch's last recorded terrain hit with the projector's current position.
        if (Attack_SpawnOnHitTerrain_Patch.LastHitPoint is { } real && _projector != null)
            sb.AppendLine($"Last real hit {real}, preview was off by {Vector3.Distance(real, _projector.transform.position):0.00}m");

        sb.AppendLine($"Modifier {HearthBelowPlugin.DigControlsModifier.Value} held: {Held(HearthBelowPlugin.DigControlsModifier.Value)}, bar built: {_bar != null}");
        // Uses the right-hand item even when the preview is off, unlike Update.
        float cap = ToolLimits.Radius(right);
        // An infinite cap means the tool sets no limit; otherwise the radius is doubled and shown
        // as a diameter.
        string capText = float.IsPositiveInfinity(cap) ? "none" : $"{cap * 2f:0.0}m across";
        sb.Append($"Dig: {DigSettings.Radius * 2f:0.0}m across (radius {DigSettings.Radius:0.0}m) {DigSettings.Shape} {DigSettings.Mode}, admin cap {DigSettings.MaxRadius * 2f:0.0}m across, tool tier cap {capText}, customization {(DigSettings.CustomizationAllowed ? "allowed" : "locked")}");
        return sb.ToString();
    }

    #endregion

    #region Input

    /// <summary>
    /// Size steps are handled first, then the shape and mode keys. A false return from a cycle
    /// means it was refused, which triggers the locked message.
    /// </summary>
    private static void HandleInput()
    {
        StepSize();

        if (Down(HearthBelowPlugin.DigShapeKey.Value) && !DigSettings.CycleShape())
            Notify("$hearthbelow_dig_locked", ref _lastLockedMessage);

        if (Down(HearthBelowPlugin.DigModeKey.Value) && !DigSettings.CycleMode())
            Notify("$hearthbelow_dig_locked", ref _lastLockedMessage);
    }

    // One step per crossing of the game's own scroll threshold, at most one every ScrollRepeatDelay.
    private static void StepSize()
    {
        var player = Player.m_localPlayer;
        // Uses the game's own scroll threshold, floored at 0.01, or 0.1 when there is no local
        // player.
        float threshold = player != null ? Mathf.Max(0.01f, player.m_scrollAmountThreshold) : 0.1f;
        if (Mathf.Abs(_pendingScroll) < threshold)
            return;

        float direction = Mathf.Sign(_pendingScroll);
        // The pending total is cleared before the rate check, so a crossing during the cool-down
        // is dropped, not deferred.
        _pendingScroll = 0f;

        if (Time.unscaledTime - _lastScrollStep < ScrollRepeatDelay)
            return;
        _lastScrollStep = Time.unscaledTime;

        // DigSizeStep is applied to the diameter, so it is halved for the radius: a step of 1
        // changes the radius by 0.5 and the diameter by 1.
        float step = direction * HearthBelowPlugin.DigSizeStep.Value * 0.5f;
        // A true return means the radius changed; a false one falls through to find out why.
        if (DigSettings.AdjustRadius(step, _radiusCap))
            return;

        if (!DigSettings.CustomizationAllowed)
        {
            Notify("$hearthbelow_dig_locked", ref _lastLockedMessage);
            return;
        }

        // The tool-cap message is only shown when growing; a refused shrink at the cap says
        // nothing.
        if (step > 0f && ToolCapped)
            Notify("$hearthbelow_dig_tool_capped", ref _lastToolCapMessage);
    }

    // Exactly the chord: the main key and every modifier it names.
    private static bool Held(KeyboardShortcut shortcut)
    {
        // A main key of None means unbound, which is never held. Every listed modifier must also
        // be down.
        if (shortcut.MainKey == KeyCode.None || !Input.GetKey(shortcut.MainKey))
            return false;

        foreach (var modifier in shortcut.Modifiers)
            if (!Input.GetKey(modifier))
                return false;

        return true;
    }

    private static bool Down(KeyboardShortcut shortcut)
    {
        // The main key must go down on this very frame, while the modifiers only need to be held.
        // Pressing a modifier after the main key therefore does not fire.
        if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey))
            return false;

        foreach (var modifier in shortcut.Modifiers)
            if (!Input.GetKey(modifier))
                return false;

        return true;
    }

    // One message per reason, not one per attempt.
    private static void Notify(string token, ref float lastShownAt)
    {
        // Each reason is shown at most once every 3 seconds of game time, tracked through the
        // timestamp passed by ref.
        if (Time.time - lastShownAt < 3f)
            return;
        lastShownAt = Time.time;

        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, token);
    }

    #endregion

    #region Aiming

    // Where the next swing will land, as the tool's own swing predictor sees it.
    private static bool AimAtTerrain(Player player, ItemDrop.ItemData tool)
    {
        // On a failed prediction the previous aim is left as it was; the caller hides the
        // projector.
        if (!MeleeAim.Predict(player, tool, out var point, out var normal))
            return false;

        _aimPoint = point;
        _aimNormal = normal;
        return true;
    }

    #endregion

    #region Geometry

    /// <summary>
    /// Example: an attack height of 1 and an offset of 0.5 give a point 1 m above the player's
    /// position and 0.5 m to their right.
    /// </summary>
    internal static Vector3 AttackOrigin(Player player, Attack attack)
    {
        var t = player.transform;
        return t.position + Vector3.up * attack.m_attackHeight + t.right * attack.m_attackOffset;
    }

    #endregion

    #region Projector

    /// <summary>
    /// Every projector property is rewritten each frame from config and Shown, so config changes
    /// show up immediately.
    /// </summary>
    private static void UpdateProjector(Player player, ItemDrop.ItemData tool, bool held)
    {
        if (!EnsureProjector())
            return;

        if (!AimAtTerrain(player, tool))
        {
            ShowProjector(false);
            return;
        }

        ShowProjector(true);

        _projector.transform.position = _aimPoint;
        _projector.Normal = _aimNormal;
        // Shown is clamped to the tool's cap, so the circle never draws larger than the tool can
        // cut.
        _projector.Radius = Shown.Radius;
        _projector.Square = Shown.Shape == HearthBelowPlugin.DigShape.Cube;
        _projector.Width = HearthBelowPlugin.DigPreviewWidth.Value;
        _projector.EdgeTint = HearthBelowPlugin.DigPreviewOutlineColor.Value;
        _projector.CenterAlpha = HearthBelowPlugin.DigPreviewFillCenterAlpha.Value;
        _projector.EdgeAlpha = HearthBelowPlugin.DigPreviewFillEdgeAlpha.Value;
        _projector.ShowFill = HearthBelowPlugin.DigPreviewFill.IsOn();
        _projector.ShowOutline = HearthBelowPlugin.DigPreviewOutline.IsOn();
        _projector.ShowImpact = HearthBelowPlugin.DigPreviewImpact.IsOn();
        _projector.ImpactSize = HearthBelowPlugin.DigPreviewImpactSize.Value;

        // Stronger while the modifier is held.
        Color tint = HearthBelowPlugin.DigPreviewColor.Value;
        // Example: an alpha of 0.4 becomes 0.8 while held, and 0.7 becomes 1, capped by Min.
        _projector.Tint = held ? new Color(tint.r, tint.g, tint.b, Mathf.Min(1f, tint.a * 2f)) : tint;
    }

    private static void ShowProjector(bool show)
    {
        // The active state is only changed when it differs, avoiding redundant SetActive calls.
        if (_projector != null && _projector.gameObject.activeSelf != show)
            _projector.gameObject.SetActive(show);
    }

    // A CircleProjector whose segment prefab we can borrow: the place marker's first, then any loaded one.
    private static CircleProjector FindSegmentSource()
    {
        // The place marker is tried first. Its CircleProjector may sit on an inactive child, hence
        // the includeInactive lookup.
        var player = Player.m_localPlayer;
        var marker = player != null && player.m_placeMarker != null
            ? player.m_placeMarker.GetComponentInChildren<CircleProjector>(true)
            : null;
        if (marker != null && marker.m_prefab != null)
        {
            _projectorSource = "place marker (" + marker.name + ")";
            return marker;
        }

        // The fallback takes the first loaded CircleProjector with a prefab, in whatever order
        // Unity returns them.
        foreach (var candidate in Resources.FindObjectsOfTypeAll<CircleProjector>())
        {
            if (candidate != null && candidate.m_prefab != null)
            {
                _projectorSource = "scan (" + candidate.name + ")";
                return candidate;
            }
        }

        _projectorSource = "(none found)";
        return null;
    }

    /// <summary>
    /// Once a lookup fails, nothing is retried until Reset clears _projectorFailed.
    /// </summary>
    private static bool EnsureProjector()
    {
        if (_projector != null)
            return true;
        if (_projectorFailed)
            return false;

        var source = FindSegmentSource();
        // The GameObject is created before Bind is tried and destroyed if Bind fails, so a failure
        // leaves no object behind.
        var go = new GameObject("HearthBelow_DigPreview");
        var projector = go.AddComponent<DigProjector>();
        if (source == null || !projector.Bind(source.m_prefab, Layers.Terrain))
        {
            Object.Destroy(go);
            _projectorFailed = true;
            HearthBelowPlugin.HearthBelowLogger.LogWarning("No usable line material found - the dig preview is off for this session.");
            return false;
        }

        HearthBelowPlugin.HearthBelowLogger.LogDebug("Dig preview material taken from " + _projectorSource);
        _projector = projector;
        return true;
    }

    #endregion

    #region Refresh

    private static void Fade(CanvasGroup group, bool visible)
    {
        if (group == null)
            return;

        // Example: at 60 fps each frame moves alpha by about 8 × 0.0167 ≈ 0.13, so a full fade
        // takes roughly 8 frames.
        group.alpha = Mathf.MoveTowards(group.alpha, visible ? 1f : 0f, Time.deltaTime * FadeSpeed);
        // A group that is effectively invisible is deactivated, and reactivated as soon as it
        // starts to fade back in.
        bool shown = group.alpha > 0.001f;
        if (group.gameObject.activeSelf != shown)
            group.gameObject.SetActive(shown);
    }

    private static void RefreshBar()
    {
        if (_bar == null)
            return;

        // The chips read the unclamped settings, while the fill and texts read the clamped Shown.
        bool cube = DigSettings.Shape == HearthBelowPlugin.DigShape.Cube;
        bool blast = DigSettings.Mode == HearthBelowPlugin.DigStyle.Blast;
        SetChip(_shapeSphere, _shapeSphereText, !cube);
        SetChip(_shapeCube, _shapeCubeText, cube);
        SetChip(_modeGradual, _modeGradualText, !blast);
        SetChip(_modeBlast, _modeBlastText, blast);

        // Floored so a zero maximum cannot divide by zero below.
        float max = Mathf.Max(0.001f, DigSettings.MaxRadius);

        if (_radiusFill != null)
        {
            // Example: a maximum of 4 and a shown radius of 2 give a fill of 0.5, so the fill's
            // right anchor sits halfway along the groove.
            float fill = Mathf.Clamp01(Shown.Radius / max);
            if (fill != _barFill)
            {
                _barFill = fill;
                _radiusFill.rectTransform.anchorMax = new Vector2(fill, 1f);
            }
            _radiusFill.color = ToolCapped ? FillCapped : ChipOn;
        }

        if (_radiusBlocked != null)
        {
            bool capped = _radiusCap < DigSettings.MaxRadius;
            if (_radiusBlocked.gameObject.activeSelf != capped)
                _radiusBlocked.gameObject.SetActive(capped);

            // Example: a cap of 3 under a maximum of 4 puts the shading's left anchor at 0.75,
            // shading the right quarter. When uncapped, the shading is hidden and its cached value
            // left alone.
            float blocked = capped ? Mathf.Clamp01(_radiusCap / max) : 1f;
            if (capped && blocked != _barBlocked)
            {
                _barBlocked = blocked;
                _radiusBlocked.rectTransform.anchorMin = new Vector2(blocked, 0f);
            }
        }

        if (_radiusLabel != null)
            _radiusLabel.text = SizeWord();

        if (_radiusText != null)
            _radiusText.text = Across();

        // When customization is locked, the hint is replaced by the locked text.
        if (_hintText != null)
            _hintText.text = DigSettings.CustomizationAllowed
                ? Format("$hearthbelow_dig_hint", KeyLabel(HearthBelowPlugin.DigShapeKey), KeyLabel(HearthBelowPlugin.DigModeKey), SizeWord())
                : Localization.instance.Localize("$hearthbelow_dig_locked");
    }

    /// <summary>
    /// Only reached while the preview is active, where Update has already ensured a non-null tool.
    /// </summary>
    private static void RefreshStatus(ItemDrop.ItemData tool, bool held)
    {
        if (_statusText == null)
            return;

        string toolName = HearthBelowPlugin.DigReadoutToolName.IsOn()
            ? Localization.instance.Localize(tool.m_shared.m_name) + "   <color=#8C8880>|</color>   "
            : "";
        string shape = Localization.instance.Localize(DigSettings.Shape == HearthBelowPlugin.DigShape.Cube ? "$hearthbelow_shape_cube" : "$hearthbelow_shape_sphere");
        string mode = Localization.instance.Localize(DigSettings.Mode == HearthBelowPlugin.DigStyle.Blast ? "$hearthbelow_mode_blast" : "$hearthbelow_mode_gradual");
        string text = toolName + shape + "   <color=#8C8880>|</color>   " + mode + "   <color=#8C8880>|</color>   " + Across() + Removed(tool);

        // Holding the chord keeps pushing the timer forward, so the readout's timeout only starts
        // counting after release.
        if (held)
            _statusShownAt = Time.time;

        // Any change in the text, such as a new tool or size, restarts the timeout.
        if (text != _lastStatus)
        {
            _lastStatus = text;
            _statusShownAt = Time.time;
        }

        _statusText.text = text;

        if (_statusHint != null)
            _statusHint.text = held ? ""
                : DigSettings.CustomizationAllowed
                    ? Format("$hearthbelow_dig_hold", KeyLabel(HearthBelowPlugin.DigControlsModifier), KeyLabel(HearthBelowPlugin.DigPreviewToggleKey))
                    : "";
    }

    // Localizes the token and fills its $0, $1, ... slots.
    private static string Format(string token, params string[] words)
    {
        // Replaces $0, $1 and so on in order with the given words, after localizing the token.
        string text = Localization.instance.Localize(token);
        for (int i = 0; i < words.Length; i++)
            text = text.Replace("$" + i, words[i]);
        return text;
    }

    /// <summary>
    /// Cubes are labelled by edge length, spheres by diameter.
    /// </summary>
    private static string SizeWord()
        => Localization.instance.Localize(Shown.Shape == HearthBelowPlugin.DigShape.Cube ? "$hearthbelow_dig_edge" : "$hearthbelow_dig_diameter");

    private static string Across()
    {
        // Example: a radius of 1.5 reads "3.0 x 3.0 m" for a cube or "3.0 m across" for a sphere.
        float across = Shown.Radius * 2f;
        string size = Shown.Shape == HearthBelowPlugin.DigShape.Cube
            ? $"{across:0.0} x {across:0.0} m"
            : $"{across:0.0} m across";

        if (Shown.Mode != HearthBelowPlugin.DigStyle.Gradual)
            return size;

        // Depth per hit is clamped to 0.25–2 and doubled, so the shown depth ranges from 0.5 to 4
        // m; a setting of 0.5 reads "1.0 m deep".
        float deep = Mathf.Clamp(HearthBelowPlugin.DigDepthPerHit.Value, 0.25f, 2f) * 2f;
        return $"{size}, {deep:0.0} m deep";
    }

    private static string Removed(ItemDrop.ItemData tool)
    {
        // Volume is computed from the clamped radius, shape and mode, then the stamina estimate is
        // appended.
        float volume = DigSettings.CutVolume(Shown.Radius, Shown.Shape, Shown.Mode);
        return $"   <color=#8C8880>|</color>   {volume:0.0} m³{Stamina(tool)}";
    }

    // The attack's stamina scaled by the cut, less the game's 33% skill discount; red when it is more than is left.
    private static string Stamina(ItemDrop.ItemData tool)
    {
        var attack = tool.m_shared?.m_attack;
        var player = Player.m_localPlayer;
        if (attack == null || player == null || attack.m_attackStamina <= 0f)
            return "";

        // Example: a base stamina of 10 with CostFor returning 1.5 gives 15. A skill factor of 0.5
        // then removes 15 × 0.33 × 0.5 ≈ 2.5, leaving about 12.5, shown as "~13".
        float cost = attack.m_attackStamina * DigSettings.CostFor(Shown);
        cost -= cost * 0.33f * player.GetSkillFactor(tool.m_shared.m_skillType);
        // The separator turns red when the estimate exceeds the player's current stamina.
        string colour = cost > player.GetStamina() ? "#D46A6A" : "#8C8880";
        return $"   <color={colour}>|</color>   ~{cost:0} stamina";
    }

    /// <summary>
    /// Example: modifier LeftShift with main key G reads "Left Shift + G".
    /// </summary>
    private static string KeyLabel(ConfigEntry<KeyboardShortcut> entry)
    {
        var sb = new StringBuilder();
        foreach (var modifier in entry.Value.Modifiers)
            sb.Append(PrettyKey(modifier)).Append(" + ");
        return sb.Append(PrettyKey(entry.Value.MainKey)).ToString();
    }

    /// <summary>
    /// Examples: Alpha1 becomes "1", Keypad5 becomes "Num 5" and Mouse2 becomes "Mouse 2"; other
    /// names are split at case changes.
    /// </summary>
    private static string PrettyKey(KeyCode key)
    {
        string name = key.ToString();
        if (name.StartsWith("Alpha"))
            return name.Substring(5);
        if (name.StartsWith("Keypad"))
            return "Num " + name.Substring(6);
        if (name.StartsWith("Mouse"))
            return "Mouse " + name.Substring(5);

        var sb = new StringBuilder(name.Length + 4);
        for (int i = 0; i < name.Length; i++)
        {
            // A space goes in only where an uppercase letter follows a lowercase one, so "PageUp"
            // becomes "Page Up" while "F12" is unchanged.
            if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1]))
                sb.Append(' ');
            sb.Append(name[i]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Selected chips get the light fill with dark text; unselected ones get the reverse.
    /// </summary>
    private static void SetChip(Image chip, TMP_Text text, bool selected)
    {
        if (chip != null)
            chip.color = selected ? ChipOn : ChipOff;
        if (text != null)
            text.color = selected ? TextOn : TextOff;
    }

    #endregion

    #region Building

    // Built once the game's Hud is up, in its own font.
    private static void EnsureUi()
    {
        // Only _bar is checked because both panels are always built together.
        if (_bar != null)
            return;

        var hud = Hud.instance;
        // Returns quietly until the game's Hud exists, and is tried again on the next active
        // frame.
        if (hud == null || hud.m_rootObject == null || hud.m_hoverName == null)
            return;

        // Borrows the hover-name text's font and material so the panels match the game's HUD.
        var font = hud.m_hoverName.font;
        var fontMaterial = hud.m_hoverName.fontSharedMaterial;
        BuildBar(hud, font, fontMaterial);
        BuildStatus(hud, font, fontMaterial);
    }

    private static void BuildBar(Hud hud, TMP_FontAsset font, Material fontMaterial)
    {
        // Anchored at bottom centre with a bottom pivot, so BarY is the bar's lower edge.
        var root = NewRect("HearthBelow_DigBar", hud.m_rootObject.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
        var rect = (RectTransform)root.transform;
        rect.sizeDelta = new Vector2(BarWidth, BarHeight);
        rect.anchoredPosition = new Vector2(0f, BarY);

        var background = root.AddComponent<Image>();
        background.color = new Color(0f, 0f, 0f, 0.72f);
        background.raycastTarget = false;

        _bar = root.AddComponent<CanvasGroup>();
        // Starts transparent and inactive; Fade brings it in.
        _bar.alpha = 0f;
        _bar.interactable = false;
        _bar.blocksRaycasts = false;

        (_shapeSphere, _shapeSphereText) = MakeChip(rect, font, fontMaterial, "$hearthbelow_shape_sphere", new Vector2(-84f, 38f));
        (_shapeCube, _shapeCubeText) = MakeChip(rect, font, fontMaterial, "$hearthbelow_shape_cube", new Vector2(84f, 38f));
        (_modeGradual, _modeGradualText) = MakeChip(rect, font, fontMaterial, "$hearthbelow_mode_gradual", new Vector2(-84f, 6f));
        (_modeBlast, _modeBlastText) = MakeChip(rect, font, fontMaterial, "$hearthbelow_mode_blast", new Vector2(84f, 6f));

        MakeRadiusRow(rect, font, fontMaterial);

        _hintText = MakeText(rect, font, fontMaterial, "", new Vector2(0f, -46f), new Vector2(344f, 18f), 12f);
        _hintText.color = Dim;

        root.SetActive(false);
    }

    private static void BuildStatus(Hud hud, TMP_FontAsset font, Material fontMaterial)
    {
        var root = NewRect("HearthBelow_DigStatus", hud.m_rootObject.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f));
        var rect = (RectTransform)root.transform;
        rect.sizeDelta = new Vector2(StatusWidth, StatusHeight);
        rect.anchoredPosition = new Vector2(0f, StatusY);

        _status = root.AddComponent<CanvasGroup>();
        _status.alpha = 0f;
        _status.interactable = false;
        _status.blocksRaycasts = false;

        // Inside the 58-high panel, the main text sits 14 above centre and the hint 13 below.
        _statusText = MakeText(rect, font, fontMaterial, "", new Vector2(0f, BlockGap), new Vector2(880f, 26f), 16f);
        _statusText.color = TextOff;

        _statusHint = MakeText(rect, font, fontMaterial, "", new Vector2(0f, -13f), new Vector2(880f, 20f), 12f);
        _statusHint.color = Dim;

        root.SetActive(false);
    }

    // Label, framed groove with the blocked part and the fill inside it, then the size readout.
    private static void MakeRadiusRow(RectTransform parent, TMP_FontAsset font, Material fontMaterial)
    {
        // The label spans x -172 to -88, the frame -90 to 88 and the size text 101 to 167, all at
        // y -25.
        _radiusLabel = MakeText(parent, font, fontMaterial, "", new Vector2(-130f, -25f), new Vector2(84f, 20f), 14f);
        _radiusLabel.alignment = TextAlignmentOptions.Left;
        _radiusLabel.color = TextOff;

        var frame = NewRect("TrackFrame", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
        var frameRect = (RectTransform)frame.transform;
        frameRect.sizeDelta = new Vector2(178f, 16f);
        frameRect.anchoredPosition = new Vector2(-1f, -25f);
        var frameImage = frame.AddComponent<Image>();
        frameImage.color = TrackFrame;
        frameImage.raycastTarget = false;

        var track = NewRect("Track", frameRect, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
        var trackRect = (RectTransform)track.transform;
        // The groove is 4 units smaller than the frame on each axis, leaving a 2-unit border all
        // round.
        trackRect.sizeDelta = new Vector2(174f, 12f);
        trackRect.anchoredPosition = Vector2.zero;
        var trackImage = track.AddComponent<Image>();
        trackImage.color = TrackGroove;
        trackImage.raycastTarget = false;

        // The shading stretches over the whole groove with zero offsets; RefreshBar then moves its
        // left anchor to the cap.
        var blocked = NewRect("Blocked", trackRect, Vector2.zero, Vector2.one, new Vector2(0f, 0.5f));
        var blockedRect = (RectTransform)blocked.transform;
        blockedRect.offsetMin = Vector2.zero;
        blockedRect.offsetMax = Vector2.zero;
        _radiusBlocked = blocked.AddComponent<Image>();
        _radiusBlocked.color = Blocked;
        _radiusBlocked.raycastTarget = false;
        blocked.SetActive(false);

        // Created after the shading, so the fill draws on top of it. RefreshBar moves its right
        // anchor to set the length.
        var fill = NewRect("Fill", trackRect, Vector2.zero, Vector2.one, new Vector2(0f, 0.5f));
        var fillRect = (RectTransform)fill.transform;
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;
        _radiusFill = fill.AddComponent<Image>();
        _radiusFill.color = ChipOn;
        _radiusFill.raycastTarget = false;

        _radiusText = MakeText(parent, font, fontMaterial, "", new Vector2(134f, -25f), new Vector2(66f, 20f), 14f);
        _radiusText.alignment = TextAlignmentOptions.Right;
        _radiusText.color = TextOff;
    }

    private static (Image, TMP_Text) MakeChip(RectTransform parent, TMP_FontAsset font, Material fontMaterial, string key, Vector2 position)
    {
        var chip = NewRect("Chip", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
        var rect = (RectTransform)chip.transform;
        rect.sizeDelta = new Vector2(160f, 26f);
        rect.anchoredPosition = position;

        var image = chip.AddComponent<Image>();
        image.color = ChipOff;
        image.raycastTarget = false;

        // The text is 156 by 24, inset 2 units horizontally and 1 unit vertically inside the 160
        // by 26 chip.
        var text = MakeText(rect, font, fontMaterial, key, Vector2.zero, new Vector2(156f, 24f), 15f);
        return (image, text);
    }

    private static TMP_Text MakeText(RectTransform parent, TMP_FontAsset font, Material fontMaterial, string key, Vector2 position, Vector2 size, float fontSize)
    {
        var go = NewRect("Text", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;

        // Inactive while it is set up, so TMP does not lay it out with the default font first.
        go.SetActive(false);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSharedMaterial = fontMaterial;
        text.fontSize = fontSize;
        // The text auto-sizes down to 60% of its size, but not below 7: 16 can shrink to 9.6, and
        // 12 to 7.2.
        text.enableAutoSizing = true;
        text.fontSizeMax = fontSize;
        text.fontSizeMin = Mathf.Max(7f, fontSize * 0.6f);
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        // An empty key gives empty text, which is later filled by the refresh methods.
        text.text = string.IsNullOrEmpty(key) ? "" : Localization.instance.Localize(key);
        go.SetActive(true);
        return text;
    }

    private static GameObject NewRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot)
    {
        // SetParent with false keeps the local anchors and scale exactly as set here.
        var go = new GameObject(name, typeof(RectTransform));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.localScale = Vector3.one;
        return go;
    }

    #endregion
}
