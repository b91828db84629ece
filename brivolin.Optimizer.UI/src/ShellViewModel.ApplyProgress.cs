/*
 * Holds view state for the featured optimizer, RAM-clean progress, the context panel, the
 * apply-progress overlay and the toast. For each field the toolkit generates a public property
 * that raises change notification, so bound controls refresh as soon as commands or services
 * assign new values.
 */
using System.Collections.Generic;
using brivolin.Optimizer.Application;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private OptimizerRow? featuredOptimizer;

    [ObservableProperty]
    private bool ramShowProgress;

    [ObservableProperty]
    private int ramProgress;

    [ObservableProperty]
    private bool autoCleanRam;

    [ObservableProperty]
    private bool showContextPanel;

    [ObservableProperty]
    private bool showApplyOverlay;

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
    private bool toastVisible;
}
