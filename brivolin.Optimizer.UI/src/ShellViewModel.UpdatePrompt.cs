/*
 * Holds the shell view model's update prompt, maintenance, logo and admin help state as fields
 * that the CommunityToolkit generator turns into public properties which raise change
 * notifications, so bound views refresh whenever they are set.
 */
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Optimization;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty] private bool showMaintenance;
    [ObservableProperty] private bool showUpdatePrompt;
    [ObservableProperty] private bool mandatoryUpdate;
    [ObservableProperty] private bool updateHasDownload;
    [ObservableProperty] private bool updateBusy;
    [ObservableProperty] private double updateProgress;
    [ObservableProperty] private bool logoCompact;

    // مساعد الإدارة
    [ObservableProperty] private bool adminHelpOpen;
    /// <summary>
    /// Nullable, so the generated property starts with no category selected.
    /// </summary>
    [ObservableProperty] private AdminCategoryDto? selectedCategory;
}
