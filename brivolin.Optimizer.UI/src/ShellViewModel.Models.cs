/*
 * Holds the display models that the shell view binds to. Each one wraps optimizer, detection,
 * speed-test or installed-app data and turns it into ready-to-show strings. ApplyOperationItem,
 * OptimizerRow and InstalledAppRow derive from ObservableObject, and CommunityToolkit source
 * generators create change-notifying properties from their [ObservableProperty] fields. The other
 * classes are fixed once their constructor runs. OptimizerRow computes every label on read from
 * its get-only optimization and detection, so only its favorite flag and runtime phase can change
 * after creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class ApplyOperationItem : ObservableObject
{
    public ApplyOperationItem(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }
    /// <summary>
    /// Glyph, Status and Detail start as pending placeholders, and their generated properties raise
    /// notifications so an item can be updated in place while an apply runs.
    /// </summary>
    [ObservableProperty] private string glyph = "○";
    [ObservableProperty] private string status = "Pending";
    [ObservableProperty] private string detail = "";
}

public sealed partial class OptimizerRow : ObservableObject
{
    public OptimizerRow(
        IOptimization optimization,
        OptimizationDetectionResult detection,
        bool unlocked,
        bool freeSlot,
        bool favorite = false)
    {
        Optimization = optimization;
        Detection = detection;
        Unlocked = unlocked;
        IsFreeSlot = freeSlot;
        IsFavorite = favorite;
        // Seeds the phase from detection, so a row that is already applied shows "Applied" before
        // any run sets a phase.
        RuntimePhase = detection.IsApplied ? "Applied" : string.Empty;
    }

    public IOptimization Optimization { get; }
    public OptimizationDetectionResult Detection { get; }
    public bool Unlocked { get; }
    public bool IsFreeSlot { get; }
    /// <summary>
    /// Matched by exact id; this row is always reported as FREE and has its own tooltip.
    /// </summary>
    public bool IsRamClean => Optimization.Id == "mem-clean-ram-cache";

    public string Id => Optimization.Id;
    public string Name => Optimization.Name;
    public string Category => Optimization.Category;
    public string Risk => Optimization.RiskLevel.ToString();
    public string State => Detection.IsApplied ? "Applied"
        : Detection.IsSupported ? "Available" : "Unsupported";
    public string StateGlyph => Detection.IsApplied ? "APPLIED"
        : Detection.IsSupported ? "READY" : "UNAVAILABLE";
    /// <summary>
    /// A blank or whitespace-only phase falls back to the glyph; for example, no phase with
    /// detection supported but not applied yields "READY".
    /// </summary>
    public string DisplayState =>
        !string.IsNullOrWhiteSpace(RuntimePhase) ? RuntimePhase : StateGlyph;

    public string CurrentState => string.IsNullOrWhiteSpace(Detection.CurrentState)
        ? "Unknown"
        : Detection.CurrentState;

    public string RecommendedState => string.IsNullOrWhiteSpace(Detection.RecommendedState)
        ? "—"
        : Detection.RecommendedState;
    /// <summary>
    /// Checked in order: RAM clean, then locked gives PREMIUM, then a free slot with a non-premium
    /// optimization gives FREE, otherwise PRO; an unlocked free slot whose optimization is premium
    /// therefore shows PRO.
    /// </summary>
    public string Access => IsRamClean ? "FREE" : !Unlocked ? "PREMIUM"
        : IsFreeSlot && !Optimization.IsPremium ? "FREE" : "PRO";
    public string AccessLabel => Unlocked ? "Unlocked on this device" : "Requires brivolin Pro";
    /// <summary>
    /// Any risk level other than Moderate or High falls to "Low impact".
    /// </summary>
    public string Impact => Optimization.RiskLevel switch
    {
        RiskLevel.Moderate => "Medium impact",
        RiskLevel.High => "High impact",
        _ => "Low impact"
    };

    public string RestartLabel => Optimization.RequiresRestart ? "Restart required" : "No restart";

    public bool CanRestore => Detection.IsApplied;

    /// <summary>
    /// A non-blank detection message takes precedence over the optimization's description.
    /// </summary>
    public string WhyUse => string.IsNullOrWhiteSpace(Detection.Message)
        ? Optimization.Description
        : Detection.Message;

    public string Tooltip => IsRamClean
        ? "Refreshes available system memory without closing applications."
        : $"{Name}. {Optimization.Description} Risk: {Risk}. {RestartLabel}.";

    /// <summary>
    /// Uses the raw detection states, not the "Unknown" and "—" fallbacks shown by CurrentState and
    /// RecommendedState.
    /// </summary>
    public string LearnMore =>
        $"What it does\n{Optimization.Description}\n\n" +
        $"Why use it\n{WhyUse}\n\n" +
        $"What changes\nCurrent: {Detection.CurrentState}\nRecommended: {Detection.RecommendedState}\n\n" +
        $"Expected effect\n{Impact}\n\n" +
        $"Risk: {Risk}\n" +
        $"Restart required: {(Optimization.RequiresRestart ? "Yes" : "No")}\n\n" +
        "How to restore\nUse Restore on this option after apply. A backup is created when the module supports rollback.";

    public string EmptyHint => "No matching modules. Clear filters or scan again.";

    [ObservableProperty] private bool isFavorite;

    [ObservableProperty] private string runtimePhase = string.Empty;

    /// <summary>
    /// DisplayState is computed and raises no notification of its own, so this hook refreshes its
    /// bindings whenever the phase changes.
    /// </summary>
    partial void OnRuntimePhaseChanged(string value) => OnPropertyChanged(nameof(DisplayState));
}

public sealed class ActivityItem(string glyph, string title, string when, string kind)
{
    public string Glyph { get; } = glyph;
    public string Title { get; } = title;
    public string When { get; } = when;
    public string Kind { get; } = kind;
}

/// <summary>One stage of the apply overlay: its name and "Pending", "Running" or "Done".</summary>
public sealed class ApplyStageItem(string name, string state)
{
    public string Name { get; } = name;
    public string State { get; } = state;
}

public sealed class HealthItem(string name, string state, string page)
{
    public string Name { get; } = name;
    public string State { get; } = state;
    public string Page { get; } = page;
}

public sealed class RecommendItem(
    string title,
    string detail,
    string category,
    IOptimization optimizer,
    OptimizationDetectionResult detection)
{
    public string Title { get; } = title;
    /// <summary>
    /// Blank or whitespace detail is replaced with a generic prompt.
    /// </summary>
    public string Detail { get; } = string.IsNullOrWhiteSpace(detail)
        ? "Review this supported optimizer."
        : detail;
    public string Category { get; } = category;
    public IOptimization Optimizer { get; } = optimizer;
    public OptimizationDetectionResult Detection { get; } = detection;
}

public sealed class SpeedTestHistoryRow
{
    public string When { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;

    /// <summary>
    /// Converts the timestamp to local time for display, and leaves number formatting to
    /// SpeedTestMath.
    /// </summary>
    public static SpeedTestHistoryRow From(SpeedTestResult row) =>
        new()
        {
            When = row.At.ToLocalTime().ToString("d MMM · HH:mm"),
            Summary =
                $"Download {SpeedTestMath.FormatMbps(row.DownloadMbps)}  ·  " +
                $"Upload {SpeedTestMath.FormatMbps(row.UploadMbps)}  ·  " +
                $"Ping {SpeedTestMath.FormatMs(row.PingMs)}"
        };
}

public sealed partial class InstalledAppRow : ObservableObject
{
    public InstalledAppRow(InstalledAppInfo info)
    {
        Info = info;
        // Assigns the backing field directly, so no change notification fires during construction;
        // protected apps get a descriptive label in place of "Uninstall".
        actionLabel = info.Protected ? "Protected system application" : "Uninstall";
    }

    public InstalledAppInfo Info { get; }

    public string Name => Info.Name;
    public string Publisher => string.IsNullOrWhiteSpace(Info.Publisher)
        ? "Unknown publisher"
        : Info.Publisher;
    public string Version => string.IsNullOrWhiteSpace(Info.Version) ? "—" : Info.Version;
    public string InstallLocation => string.IsNullOrWhiteSpace(Info.InstallLocation)
        ? "—"
        : Info.InstallLocation;
    public string SizeText => Info.SizeText;
    public long EstimatedSizeBytes => Info.EstimatedSizeBytes;
    public DateTimeOffset? InstalledAt => Info.InstalledAt;
    public bool Protected => Info.Protected;
    public string Kind => Info.Kind;

    [ObservableProperty] private string actionLabel;
    [ObservableProperty] private bool busy;
}
