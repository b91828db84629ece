/*
 * Holds bindable state for the optimizer pages: each [ObservableProperty] field here becomes a
 * generated public property that raises change notifications, which the dashboard refresh, display
 * filter and apply job set.
 */
using System.Collections.Generic;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Optimization;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty] private bool showOptimizerEmpty;

    [ObservableProperty] private bool isPremiumUser;

    [ObservableProperty] private bool restartRequired;

    [ObservableProperty] private bool showPageIntro;

    [ObservableProperty] private bool showOnboarding;

    [ObservableProperty] private int onboardingStep;

    [ObservableProperty] private bool showApplyPreview;

    /// <summary>
    /// Share of supported modules already applied, from 0 to 100: RefreshDashboardCoreAsync sets it
    /// to AppliedTweakCount * 100 / supported count, or 0 when no module is supported.
    /// </summary>
    [ObservableProperty] private int performanceEstimate;

    [ObservableProperty] private int appliedTweakCount;
}
