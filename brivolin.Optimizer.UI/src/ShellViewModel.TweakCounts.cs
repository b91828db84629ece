/*
 * Holds bindable counters and flags for the shell view model; each private field marked
 * ObservableProperty gets a generated public property, so totalTweaks becomes TotalTweaks, that
 * raises change notifications when assigned.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using brivolin.Optimizer.Network;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty] private int totalTweaks;
    [ObservableProperty] private int pendingTweaks;
    [ObservableProperty] private int failedTweaks;
    [ObservableProperty] private int restartTweaks;
    [ObservableProperty] private int premiumLockedTweaks;
    [ObservableProperty] private bool showApplyComplete;
    /// <summary>
    /// The applyDone fields keep one integer tally per outcome: applied, skipped, restart, failed
    /// and timed out.
    /// </summary>
    [ObservableProperty] private int applyDoneApplied;
    [ObservableProperty] private int applyDoneSkipped;
    [ObservableProperty] private int applyDoneRestart;
    [ObservableProperty] private int applyDoneFailed;
    [ObservableProperty] private int applyDoneTimedOut;

    [ObservableProperty]
    private bool reducedMotion;

    [ObservableProperty]
    private bool sidebarCollapsed;

}
