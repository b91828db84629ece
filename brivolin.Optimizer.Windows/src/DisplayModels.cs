/*
 * Data types describing monitors, their display modes, apply outcomes, change log entries and
 * saved snapshots. They only hold values, apart from label properties that format width, height
 * and refresh rate for display.
 */
namespace brivolin.Optimizer.Windows;

/// <summary>
/// How far a setting can be managed on this PC. Supported means it was read and can be applied.
/// </summary>
public enum SettingCapability
{
    /// <summary>
    /// First member, so it is the value of default(SettingCapability) and of any unset field of
    /// this type.
    /// </summary>
    Unavailable,
    Unsupported,
    ReadOnly,
    Supported
}

public sealed class DisplayModeInfo
{
    /// <summary>
    /// Labels format the raw numbers with no checks, so a zero mode shows as 0 × 0 @ 0 Hz.
    /// </summary>
    public string Label => $"{Width} × {Height}";
    public string RefreshLabel => $"{RefreshHz} Hz";
    public string FullLabel => $"{Width} × {Height} @ {RefreshHz} Hz";
    public int Width { get; init; }
    public int Height { get; init; }
    public int RefreshHz { get; init; }
    public int BitsPerPel { get; init; }
}

public sealed class MonitorInfo
{
    public string DeviceName { get; init; } = "";
    public string Name { get; init; } = "Display";
    public string Adapter { get; init; } = "";
    public string Connection { get; init; } = "Unknown";
    public bool Primary { get; init; }
    public bool Attached { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public int RefreshHz { get; init; }
    public int BitsPerPel { get; init; }
    /// <summary>
    /// Only Width is tested, so a width of 1920 with a zero height prints 1920 × 0, and a zero
    /// width shows Unavailable.
    /// </summary>
    public string ResolutionLabel => Width > 0 ? $"{Width} × {Height}" : "Unavailable";
    public string RefreshLabel => RefreshHz > 0 ? $"{RefreshHz} Hz" : "Unavailable";
    public bool HdrEnabled { get; init; }
    public string HdrStatus { get; init; } = "Unavailable";
    public SettingCapability HdrCapability { get; init; } = SettingCapability.Unavailable;
    public string VrrStatus { get; init; } = "Unavailable";
    /// <summary>
    /// Unlike the other capabilities, VRR defaults to ReadOnly rather than Unavailable.
    /// </summary>
    public SettingCapability VrrCapability { get; init; } = SettingCapability.ReadOnly;
    public int BitDepth { get; init; }
    public string ColorFormat { get; init; } = "Unavailable";
    public string ColorSpace { get; init; } = "Unavailable";
    public string ActiveSignal { get; init; } = "Unavailable";
    public IReadOnlyList<DisplayModeInfo> Modes { get; init; } = Array.Empty<DisplayModeInfo>();
    public IReadOnlyList<int> RefreshRates { get; init; } = Array.Empty<int>();
    public IReadOnlyList<string> Resolutions { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Zero by default when not initialized, as are TargetId and SourceId.
    /// </summary>
    public Luid AdapterId { get; init; }
    public uint TargetId { get; init; }
    public uint SourceId { get; init; }
}

/// <summary>
/// Mirrors the Windows LUID layout, with an unsigned low part and a signed high part; as a readonly
/// struct, its halves are set only in an initializer.
/// </summary>
public readonly struct Luid
{
    public uint Low { get; init; }
    public int High { get; init; }
}

public sealed class DisplayApplyResult
{
    public bool Succeeded { get; init; }
    public bool Verified { get; init; }
    public bool RestartSuggested { get; init; }
    public string Message { get; init; } = "";
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public string Expected { get; init; } = "";
    public string Setting { get; init; } = "";
    public string Device { get; init; } = "";
}

public sealed class DisplayChangeEntry
{
    /// <summary>
    /// Id and the UTC Timestamp are assigned at construction and are replaced by stored values when
    /// deserialized.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    public string Setting { get; set; } = "";
    public string Device { get; set; } = "";
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
    public bool Succeeded { get; set; }
    public bool Verified { get; set; }
    public string Message { get; set; } = "";
    public string Profile { get; set; } = "";
}

public sealed class DisplaySnapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Custom";
    public DateTimeOffset Timestamp { get; set; } = DateTimeOffset.UtcNow;
    public string DeviceName { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public int RefreshHz { get; set; }
    public int BitsPerPel { get; set; }
    /// <summary>
    /// Maps string keys to 32-bit unsigned values and starts empty; NvidiaProfile defaults to
    /// Global.
    /// </summary>
    public Dictionary<string, uint> NvidiaDwords { get; set; } = new();
    public string NvidiaProfile { get; set; } = "Global";
}
