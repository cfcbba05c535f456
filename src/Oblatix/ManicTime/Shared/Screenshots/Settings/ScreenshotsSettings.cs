namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Whether screenshots are kept, in which folder (null: the default one) and for how many days.
/// </summary>
public class ScreenshotsSettings
{
    public ScreenshotsSettings(bool enabled, string? dir, int? keepDays)
    {
        Enabled = enabled;
        Dir = dir;
        KeepDays = keepDays;
    }

    public bool Enabled { get; }

    public string? Dir { get; }

    public int? KeepDays { get; }
}
