namespace HearthBelow.Digging;

/// <summary>How large a cut the held tool allows: each tool tier adds a metre of radius.</summary>
public static class ToolLimits
{
    /// <summary>No tool (or no shared data) sets no cap.</summary>
    public static float Radius(ItemDrop.ItemData tool) =>
        tool?.m_shared == null ? float.PositiveInfinity : DigSettings.MinPlayerRadius + tool.m_shared.m_toolTier;

    public static DigProfile Clamp(DigProfile profile, float cap) =>
        profile.Radius <= cap ? profile : new DigProfile(cap, profile.Shape, profile.Mode);
}
