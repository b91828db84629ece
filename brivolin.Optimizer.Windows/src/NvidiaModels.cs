namespace brivolin.Optimizer.Windows;

/// <summary>One selectable value of a DRS setting.</summary>
public sealed class NvidiaDrsOption
{
    public uint Value { get; init; }
    public string Label { get; init; } = "";
}

/// <summary>
/// A DRS setting as shown for one profile. It defaults to Unavailable, so it cannot be applied
/// unless the capability and options are filled in.
/// </summary>
public sealed class NvidiaDrsSetting
{
    public string Key { get; init; } = "";
    public uint Id { get; init; }
    public string Name { get; init; } = "";
    public string Category { get; init; } = "";
    public string Description { get; init; } = "";
    public SettingCapability Capability { get; init; } = SettingCapability.Unavailable;
    public uint Current { get; init; }
    /// <summary>
    /// This keeps its "Unavailable" default unless set. It is not derived from Current.
    /// </summary>
    public string CurrentLabel { get; init; } = "Unavailable";
    public string Profile { get; init; } = "Global";
    public IReadOnlyList<NvidiaDrsOption> Options { get; init; } = Array.Empty<NvidiaDrsOption>();
    /// <summary>True when the setting is applyable and offers at least one option.</summary>
    public bool CanApply => Capability == SettingCapability.Supported && Options.Count > 0;
}

/// <summary>
/// Every text field defaults to a readable placeholder, so a partly filled record still shows
/// sensible text without null checks.
/// </summary>
public sealed class NvidiaGpuInfo
{
    public bool DriverInstalled { get; init; }
    public bool ApiAvailable { get; init; }
    public string ApiStatus { get; init; } = "Unavailable";
    public string Name { get; init; } = "Unavailable";
    public string DriverVersion { get; init; } = "Unavailable";
    public string DriverDate { get; init; } = "Unavailable";
    public string DriverStatus { get; init; } = "Unknown";
    public string ControlPanel { get; init; } = "Not detected";
    public string Vram { get; init; } = "Unavailable";
    public string Utilization { get; init; } = "Unavailable";
    public string Temperature { get; init; } = "Unavailable";
    public string CoreClock { get; init; } = "Unavailable";
    public string MemoryClock { get; init; } = "Unavailable";
    public string Power { get; init; } = "Unavailable";
    public string Fan { get; init; } = "Unavailable";
    public string FortniteProfile { get; init; } = "Unavailable";
    public bool FortniteProfileFound { get; init; }
    public string Message { get; init; } = "";
}

/// <summary>
/// Before and After hold the value text around an apply. Verified is separate from Succeeded, so a
/// write can succeed without being confirmed by a read-back.
/// </summary>
public sealed class NvidiaApplyResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = "";
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public bool Verified { get; init; }
    public string Setting { get; init; } = "";
    public string Profile { get; init; } = "";
}
