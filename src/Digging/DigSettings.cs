using UnityEngine;

namespace HearthBelow.Digging;

public static class DigSettings
{
    /// <summary>Smallest radius a player may pick.</summary>
    public const float MinPlayerRadius = 1f;

    /// <summary>
    /// When customisation is off, every getter below falls back to the global defaults and the
    /// saved values are ignored.
    /// </summary>
    public static bool CustomizationAllowed =>
        HearthBelowPlugin.AllowDigCustomization.IsOn();

    /// <summary>
    /// The admin cap always lies between 1 and 8.
    /// </summary>
    public static float MaxRadius =>
        Mathf.Clamp(HearthBelowPlugin.MaxPlayerCarveRadius.Value, MinPlayerRadius, 8f);

    public static float Radius
    {
        get
        {
            if (!CustomizationAllowed)
            {
                return HearthBelowPlugin.CarveRadius.Value;
            }

            // A saved radius of 0 or less means nothing has been chosen yet. Shape and Mode test
            // the same value, so the three move between saved and default together.
            float saved = HearthBelowPlugin.SavedDigRadius.Value;
            return Mathf.Clamp(
                saved > 0f ? saved : HearthBelowPlugin.CarveRadius.Value,
                MinPlayerRadius, MaxRadius);
        }
    }

    public static HearthBelowPlugin.DigShape Shape => CustomizationAllowed && HearthBelowPlugin.SavedDigRadius.Value > 0f
        ? HearthBelowPlugin.SavedDigShape.Value
        : HearthBelowPlugin.CarveShape.Value;

    public static HearthBelowPlugin.DigStyle Mode => CustomizationAllowed && HearthBelowPlugin.SavedDigRadius.Value > 0f
        ? HearthBelowPlugin.SavedDigMode.Value
        : HearthBelowPlugin.DigMode.Value;

    public static DigProfile Current => new DigProfile(Radius, Shape, Mode);

    /// <summary>Volume a single cut removes from its cell.</summary>
    public static float CutVolume(float radius, HearthBelowPlugin.DigShape shape, HearthBelowPlugin.DigStyle mode)
    {
        bool cube = shape == HearthBelowPlugin.DigShape.Cube;

        if (mode != HearthBelowPlugin.DigStyle.Blast)
        {
            float depth = Mathf.Clamp(HearthBelowPlugin.DigDepthPerHit.Value, 0.25f, 2f);
            // 4.1887902 is 4π/3. The non-Blast cube is a slab of side 2 * radius and thickness 2 *
            // depth. Radius 1 with depth 0.5 gives a cube of 4 and a sphere of about 2.09.
            return cube ? 4f * radius * radius * (2f * depth) : 4.1887902f * radius * radius * depth;
        }

        return cube ? 8f * radius * radius * radius : 4.1887902f * radius * radius * radius;
    }

    /// <summary>The reference is the default cut: default shape, default mode, default radius.</summary>
    private static float VolumeRatio(float volume, float exponent)
    {
        if (exponent <= 0f)
        {
            return 1f;
        }

        float reference = CutVolume(
            HearthBelowPlugin.CarveRadius.Value,
            HearthBelowPlugin.CarveShape.Value,
            HearthBelowPlugin.DigMode.Value);

        if (reference <= 1e-4f)
        {
            return 1f;
        }

        // The exponent applies to the linear size, the cube root of the volume ratio.
        return Mathf.Clamp(Mathf.Pow(volume / reference, exponent / 3f), 0.05f, 100f);
    }

    private static float CutVolume(DigProfile profile) =>
        CutVolume(profile.Radius, profile.Shape, profile.Mode);

    /// <summary>
    /// Never below 1, so small cuts do not yield less than the default. Negative bonus volume is
    /// ignored.
    /// </summary>
    public static float YieldMultiplier(DigProfile profile, float bonusVolume = 0f) =>
        Mathf.Max(1f, VolumeRatio(CutVolume(profile) + Mathf.Max(0f, bonusVolume),
            HearthBelowPlugin.DigYieldScaling.Value));

    /// <summary>Stamina and swing time cost a volume ratio over the default cut.</summary>
    public static float CostFor(DigProfile profile) =>
        CustomizationAllowed ? VolumeRatio(CutVolume(profile), HearthBelowPlugin.RadiusCostScaling.Value) : 1f;

    private static bool _dirty;
    private static bool _restoreSaveOnSet;

    /// <summary>
    /// The three settings are written together, so auto-save is paused while they change
    /// and the file is written once on <see cref="Flush"/>.
    /// </summary>
    private static void BeginEdit()
    {
        if (!_dirty)
        {
            _restoreSaveOnSet = HearthBelowPlugin.ConfigFile.SaveOnConfigSet;
            HearthBelowPlugin.ConfigFile.SaveOnConfigSet = false;
            _dirty = true;
        }
        // Seeding copies the defaults in first, so the saved radius becomes positive on the first
        // edit and all three saved values switch on together.
        Seed();
    }

    /// <summary>Close the edit: re-arm auto-save and write what was staged.</summary>
    public static void Flush()
    {
        if (!_dirty)
        {
            return;
        }
        _dirty = false;
        HearthBelowPlugin.ConfigFile.SaveOnConfigSet = _restoreSaveOnSet;
        HearthBelowPlugin.ConfigFile.Save();
    }

    private static void Seed()
    {
        if (HearthBelowPlugin.SavedDigRadius.Value > 0f)
        {
            return;
        }
        HearthBelowPlugin.SavedDigShape.Value = HearthBelowPlugin.CarveShape.Value;
        HearthBelowPlugin.SavedDigMode.Value = HearthBelowPlugin.DigMode.Value;
        HearthBelowPlugin.SavedDigRadius.Value = Mathf.Clamp(HearthBelowPlugin.CarveRadius.Value, MinPlayerRadius, MaxRadius);
    }

    public static bool AdjustRadius(float delta, float radiusCap)
    {
        if (!CustomizationAllowed)
        {
            return false;
        }
        BeginEdit();
        // The upper bound never drops below MinPlayerRadius, even when radiusCap is smaller.
        float upper = Mathf.Max(MinPlayerRadius, Mathf.Min(MaxRadius, radiusCap));
        // A saved radius above the cap is adjusted from the cap.
        float current = Mathf.Min(Radius, upper);
        float radius = Mathf.Clamp(current + delta, MinPlayerRadius, upper);
        // Returns false when the clamp leaves the radius unchanged. The edit stays open, so Flush
        // must still be called.
        if (Mathf.Approximately(radius, current))
        {
            return false;
        }
        HearthBelowPlugin.SavedDigRadius.Value = radius;
        return true;
    }

    public static bool CycleShape()
    {
        if (!CustomizationAllowed)
        {
            return false;
        }
        BeginEdit();
        // Reads the effective shape, which Seed has just copied from the default on a first edit.
        HearthBelowPlugin.SavedDigShape.Value = Shape == HearthBelowPlugin.DigShape.Cube
            ? HearthBelowPlugin.DigShape.Sphere
            : HearthBelowPlugin.DigShape.Cube;
        return true;
    }

    public static bool CycleMode()
    {
        if (!CustomizationAllowed)
        {
            return false;
        }
        BeginEdit();
        HearthBelowPlugin.SavedDigMode.Value = Mode == HearthBelowPlugin.DigStyle.Blast
            ? HearthBelowPlugin.DigStyle.Gradual
            : HearthBelowPlugin.DigStyle.Blast;
        return true;
    }

    /// <summary>Cached per shared-data instance: the check walks the spawned prefab's children,
    /// and it runs every frame for the preview.</summary>
    private static ItemDrop.ItemData.SharedData _lastShared;
    private static bool _lastWasDigTool;

    public static bool IsDigTool(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.SharedData shared = item?.m_shared;
        if (shared == null)
        {
            return false;
        }

        if (!ReferenceEquals(shared, _lastShared))
        {
            _lastShared = shared;
            // Any item whose terrain-hit prefab holds a TerrainOp counts as a dig tool.
            _lastWasDigTool = shared.m_spawnOnHitTerrain != null
                && shared.m_spawnOnHitTerrain.GetComponentInChildren<TerrainOp>(true) != null;
        }

        return _lastWasDigTool;
    }

    public static ItemDrop.ItemData EquippedDigTool(Player player)
    {
        if (player == null)
        {
            return null;
        }

        // Only the right hand: the dig gizmos ride the right-hand item, so a tool that
        // happened to be in the left hand would draw a preview with no visible cause.
        ItemDrop.ItemData item = player.GetRightItem();
        return IsDigTool(item) ? item : null;
    }
}
