using System.Collections.Generic;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core.Services;
using brivolin.Optimizer.UI.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Each annotated field backs a public property that the toolkit generates with the first
    /// letter capitalised, such as TweakPageCards. Bindings should target these properties rather
    /// than the fields, because only the property setters raise change notifications.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<OptimizerRow> tweakPageCards;

    [ObservableProperty]
    private IReadOnlyList<OptimizerRow> performancePageCards;

    [ObservableProperty]
    private IReadOnlyList<OptimizerRow> privacyPageCards;

    [ObservableProperty]
    private OptimizerRow? featuredOptimizer;

    [ObservableProperty]
    private IReadOnlyList<OptimizerRow> secondaryOptimizers;

    [ObservableProperty]
    private string ramStatus;

    [ObservableProperty]
    private string ramButtonLabel;

    [ObservableProperty]
    private bool ramCanRun;

    [ObservableProperty]
    private bool ramShowProgress;

    [ObservableProperty]
    private int ramProgress;

    [ObservableProperty]
    private string ramBeforeUsed;

    [ObservableProperty]
    private string ramBeforeAvailable;

    [ObservableProperty]
    private string ramAfterUsed;

    [ObservableProperty]
    private string ramAfterAvailable;

    [ObservableProperty]
    private string ramResult;

    [ObservableProperty]
    private string ramNote;

    [ObservableProperty]
    private string ramTooltip;

    [ObservableProperty]
    private bool autoCleanRam;

    /// <summary>
    /// The toolkit calls this hook after the generated AutoCleanRam setter stores a new value, so
    /// every toggle writes the settings to disk straight away.
    /// </summary>
    partial void OnAutoCleanRamChanged(bool value)
    {
        // The base folder is created before Save, so the write has a folder to go into on first
        // run.
        _appSettingsStore.EnsureBaseFolder();
        var appSettings = _appSettings;
        // Only AutoCleanRam is changed here. The other fields of the held settings object are
        // saved as they currently stand.
        appSettings.AutoCleanRam = value;
        _appSettingsStore.Save(appSettings);
    }

    [ObservableProperty]
    private bool showContextPanel;

    [ObservableProperty]
    private bool showApplyOverlay;

    [ObservableProperty]
    private string applyPhase;

    [ObservableProperty]
    private string applyActionLabel;

    [ObservableProperty]
    private int applyPercent;

    [ObservableProperty]
    private bool applyIndeterminate;

    [ObservableProperty]
    private bool applyJobRunning;

    [ObservableProperty]
    private bool applyCanCancel;

    [ObservableProperty]
    private bool applyShowDetails;

    [ObservableProperty]
    private bool applyHasFailures;

    [ObservableProperty]
    private string applyDetailText;

    [ObservableProperty]
    private string applyStatusLine;

    [ObservableProperty]
    private IReadOnlyList<ApplyStageItem> applyStages;

    [ObservableProperty]
    private string toastText;

    [ObservableProperty]
    private string toastKind;

    [ObservableProperty]
    private string toastIcon;

    [ObservableProperty]
    private bool toastVisible;
}
