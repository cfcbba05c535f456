using System.Diagnostics;

namespace Oblatix.ManicTime.Shared.Profiling;

public static class Profiler
{
    /// <summary>Times the work until disposed, as an Activity that activity listeners see.</summary>
    public static IDisposable Task(string name, string? details = null) => new Activity(name).AddTag("details", details).Start();
}
