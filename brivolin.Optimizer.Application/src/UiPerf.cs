namespace brivolin.Optimizer.Application;

/// <summary>
/// Decides once at startup whether the UI runs in Lite mode (reduced motion, no background
/// effects, slower timers) from this machine's processor count and memory.
/// </summary>
public static class UiPerf
{
    private const int MinProcessors = 4;
    private const long MinMemoryBytes = 6L * 1024 * 1024 * 1024;

    public static bool PreferLite { get; private set; }

    public static void DetectAtStartup()
    {
        var memory = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        PreferLite = Environment.ProcessorCount < MinProcessors || (memory > 0 && memory < MinMemoryBytes);
    }
}
