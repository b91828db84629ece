namespace brivolin.Optimizer.Windows;

/// <summary>
/// Restores a saved display snapshot: the display mode first, then each NVIDIA DRS value it holds
/// (keyed by NvidiaDrsSetting.Key) on the snapshot's NVIDIA profile.
/// </summary>
public sealed class RestoreService
{
    private readonly DisplaySettingsService _display;
    private readonly NvidiaSettingsService _nvidia;

    public RestoreService(DisplaySettingsService display, NvidiaSettingsService nvidia)
    {
        _display = display;
        _nvidia = nvidia;
    }

    public DisplayApplyResult Restore(DisplaySnapshot snapshot)
    {
        var display = _display.RestoreSnapshot(snapshot);
        var failed = snapshot.NvidiaDwords
            .Where(kv => !_nvidia.ApplyByKey(snapshot.NvidiaProfile, kv.Key, kv.Value).Succeeded)
            .Select(kv => kv.Key).ToList();
        var succeeded = display.Succeeded && failed.Count == 0;
        return new DisplayApplyResult
        {
            Setting = $"Restore {snapshot.Name}",
            Device = snapshot.DeviceName,
            Before = display.Before,
            After = display.After,
            Expected = display.Expected,
            Succeeded = succeeded,
            Verified = display.Verified && failed.Count == 0,
            RestartSuggested = display.RestartSuggested,
            Message = failed.Count == 0
                ? (snapshot.NvidiaDwords.Count == 0 ? display.Message : $"{display.Message} {snapshot.NvidiaDwords.Count} NVIDIA setting(s) restored.")
                : $"{display.Message} NVIDIA did not restore: {string.Join(", ", failed)}."
        };
    }
}

/// <summary>Registered for the display page; no member is called yet.</summary>
public sealed class SettingsVerificationService
{
}
