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

    [ObservableProperty] private string optimizerEmptyTitle = string.Empty;

    [ObservableProperty] private string optimizerEmptyBody = string.Empty;

    [ObservableProperty] private bool isPremiumUser;

    /// <summary>
    /// Starts at the locked text to match isPremiumUser's default of false; both need updating
    /// together.
    /// </summary>
    [ObservableProperty] private string premiumLabel = AppStrings.PremiumLocked;

    /// <summary>
    /// Defaults to false, so ambient motion is off until turned on.
    /// </summary>
    [ObservableProperty]
    private bool ambientMotionEnabled;

    [ObservableProperty] private bool restartRequired;

    [ObservableProperty] private string pageSubtitle = string.Empty;

    [ObservableProperty] private string pageTitle = string.Empty;

    [ObservableProperty] private string pageLead = string.Empty;

    [ObservableProperty] private string pageDescription = string.Empty;

    [ObservableProperty] private bool showPageIntro;

    [ObservableProperty] private bool showOnboarding;

    [ObservableProperty] private int onboardingStep;

    [ObservableProperty] private string onboardingTitle = string.Empty;

    [ObservableProperty] private string onboardingBody = string.Empty;

    [ObservableProperty] private string onboardingPrimary = string.Empty;

    [ObservableProperty] private string recommendedHeadline = string.Empty;

    [ObservableProperty] private string recommendedEmpty = string.Empty;

    [ObservableProperty] private bool showApplyPreview;

    [ObservableProperty] private string applyPreviewText = string.Empty;

    /// <summary>
    /// These three labels have no initializer and stay null until assigned, unlike the text fields
    /// above that start as string.Empty.
    /// </summary>
    [ObservableProperty] private string fortniteInstalledLabel;

    [ObservableProperty] private string fortniteRunningLabel;

    [ObservableProperty] private string fortniteOptLabel;

    /// <summary>
    /// Starts as an empty array, so bindings see no topics instead of null.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<HelpTopic> helpTopics = System.Array.Empty<HelpTopic>();

    [ObservableProperty] private string systemStatusLine;

    [ObservableProperty] private string scoreCaption;

    [ObservableProperty] private bool dashboardLoading;

    /// <summary>
    /// Live and the spark lists are null until first assigned.
    /// </summary>
    [ObservableProperty] private LiveTelemetry live;

    [ObservableProperty] private IReadOnlyList<double> cpuSpark;

    [ObservableProperty] private IReadOnlyList<double> gpuSpark;

    [ObservableProperty] private int performanceEstimate;

    [ObservableProperty] private string heroTitle;

    [ObservableProperty] private string heroSubtitle;

    [ObservableProperty] private int appliedTweakCount;
}
