namespace HearthBelow.Digging;

/// <summary>A snapshot of the settings that change which pieces a cut removes.</summary>
public readonly struct DigProfile
{
    /// <summary>
    /// Shape and Mode are types nested in HearthBelowPlugin; this struct only copies the values in.
    /// </summary>
    public readonly float Radius;
    public readonly HearthBelowPlugin.DigShape Shape;
    public readonly HearthBelowPlugin.DigStyle Mode;

    public DigProfile(float radius, HearthBelowPlugin.DigShape shape, HearthBelowPlugin.DigStyle mode)
    {
        Radius = radius;
        Shape = shape;
        Mode = mode;
    }

    /// <summary>
    /// Reads the global defaults only. Use DigSettings.Current for the per-player choice.
    /// </summary>
    public static DigProfile FromConfig => new(
        HearthBelowPlugin.CarveRadius.Value,
        HearthBelowPlugin.CarveShape.Value,
        HearthBelowPlugin.DigMode.Value);
}
