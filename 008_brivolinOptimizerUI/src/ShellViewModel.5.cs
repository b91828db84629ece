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
    /// <summary>
    /// Each field here becomes a generated public property with a PascalCase name that raises
    /// change notifications, so bindings use names such as ApiBaseUrl. Assign through the property,
    /// because writing the field directly updates nothing in the view.
    /// </summary>
    [ObservableProperty] private string apiBaseUrl;
    [ObservableProperty] private string maintenanceTitle;
    [ObservableProperty] private bool showMaintenance;
    [ObservableProperty] private bool showUpdatePrompt;
    [ObservableProperty] private bool mandatoryUpdate;
    [ObservableProperty] private string updateTitle;
    [ObservableProperty] private string updateBody;
    [ObservableProperty] private bool updateHasDownload;
    [ObservableProperty] private bool updateBusy;
    /// <summary>
    /// Progress arrives as a separate number and text pair, so a change to one does not refresh the
    /// other on its own.
    /// </summary>
    [ObservableProperty] private double updateProgress;
    [ObservableProperty] private string updateProgressText;
    [ObservableProperty] private string updateStatus;
    /// <summary>
    /// Lists are read-only, so the view only sees a change when a whole new list is assigned.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<string> settingGroups;
    [ObservableProperty] private bool logoVisible;
    [ObservableProperty] private bool logoCompact;
    [ObservableProperty] private bool logoAnimate;

    // مساعد الإدارة
    [ObservableProperty] private bool adminHelpOpen;
    [ObservableProperty] private string adminHelpText;
    [ObservableProperty] private string adminSettingsHint;
    [ObservableProperty] private IReadOnlyList<AdminCategoryDto> adminCategories;
    /// <summary>
    /// Declared nullable so that null can stand for no category being selected. Readers must handle
    /// that case.
    /// </summary>
    [ObservableProperty] private AdminCategoryDto? selectedCategory;
    [ObservableProperty] private string newCategoryKey;
    [ObservableProperty] private string newCategoryName;
    [ObservableProperty] private IReadOnlyList<AdminFreePoolRow> adminFreePool;
    [ObservableProperty] private IReadOnlyList<ConfigSnapshotDto> adminSnapshots;

    [ObservableProperty] private string optimizerLibraryLead;
    [ObservableProperty] private string gamingSessionLead;

    // نص الاشتراك المميز
    [ObservableProperty] private string premiumHeadline;
    [ObservableProperty] private string premiumSubtitle;
    [ObservableProperty] private string premiumBenefit1;
    [ObservableProperty] private string premiumBenefit2;
    [ObservableProperty] private string premiumBenefit3;
    [ObservableProperty] private string premiumTrust;
    [ObservableProperty] private string premiumFaq;

    [ObservableProperty] private bool showCommandHint;
}
