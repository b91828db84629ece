using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using brivolin.Optimizer.Application.Services;
using brivolin.Optimizer.Application.Services.Runtime;
using brivolin.Optimizer.Core.Entities;
using brivolin.Optimizer.Core.Enums;
using brivolin.Optimizer.Hardware.Abstractions;
using brivolin.Optimizer.Network;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Each field becomes a public property that raises change notifications for the bindings.
    /// </summary>
    [ObservableProperty] private int totalTweaks;
    [ObservableProperty] private int pendingTweaks;
    [ObservableProperty] private int failedTweaks;
    [ObservableProperty] private int restartTweaks;
    [ObservableProperty] private int premiumLockedTweaks;
    [ObservableProperty] private string pingText;
    [ObservableProperty] private string packetLossText;
    [ObservableProperty] private string networkStability;
    [ObservableProperty] private string lastPingNote;
    [ObservableProperty] private IReadOnlyList<ActivityItem> activity;
    [ObservableProperty] private IReadOnlyList<HealthItem> healthItems;
    [ObservableProperty] private IReadOnlyList<RecommendItem> recommendations;
    [ObservableProperty] private string profileName;
    [ObservableProperty] private string profileGame;
    [ObservableProperty] private string profileStatus;
    [ObservableProperty] private string profileCpu;
    [ObservableProperty] private string profileGpu;
    [ObservableProperty] private string profileInput;
    [ObservableProperty] private string profileNet;
    [ObservableProperty] private string profileBg;
    [ObservableProperty] private string premiumCardTitle;
    [ObservableProperty] private string premiumCardBody;
    [ObservableProperty] private string premiumCardAction;
    /// <summary>
    /// The ApplyDone counts below only describe the last apply run. Set them before raising this
    /// flag so the bound view never shows stale numbers.
    /// </summary>
    [ObservableProperty] private bool showApplyComplete;
    [ObservableProperty] private int applyDoneApplied;
    [ObservableProperty] private int applyDoneSkipped;
    [ObservableProperty] private int applyDoneRestart;
    [ObservableProperty] private int applyDoneFailed;
    [ObservableProperty] private int applyDoneTimedOut;
    [ObservableProperty] private string applyProgressLabel;
    [ObservableProperty] private string cpuHover;
    [ObservableProperty] private string gpuHover;
    [ObservableProperty] private string authPane;
    [ObservableProperty] private string settingsSection;

    [ObservableProperty]
    private bool reducedMotion;

    /// <summary>
    /// The generated setter calls this hook only when the new value differs from the old one, so
    /// reassigning the same value writes nothing. Any assignment that does change it, including one
    /// made while loading the saved value, is written back through the settings service.
    /// </summary>
    partial void OnReducedMotionChanged(bool value) => _appSettingsService.SetReducedMotion(value);

    [ObservableProperty]
    private bool sidebarCollapsed;

    /// <summary>
    /// Persisted the same way as reduced motion: only a real change reaches the settings service.
    /// </summary>
    partial void OnSidebarCollapsedChanged(bool value) => _appSettingsService.SetSidebarCollapsed(value);
}
