using System.Windows.Threading;
using brivolin.Optimizer.Application;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Toggling this raises a change notification for CheckoutButtonLabel as well, so the bound
    /// button caption refreshes whenever the busy state flips.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CheckoutButtonLabel))]
    private bool _checkoutBusy;

    [ObservableProperty] private AdminLogRow? _selectedAdminLog;

    /// <summary>Polls the logs every 8 seconds while the Logs section is open.</summary>
    readonly DispatcherTimer _logTimer;
    readonly DispatcherTimer _adminSearchDebounce;
    readonly DispatcherTimer _commandSearchDebounce;
    DateTimeOffset _adminStamp;

    /// <summary>Error-level log entries, shown as the dashboard's incident tile.</summary>
    [ObservableProperty] private IReadOnlyList<AdminLogRow> _safetyIncidents = [];
    /// <summary>AdminSettings filtered by AdminSettingsGroup ("ALL" shows every group).</summary>
    [ObservableProperty] private IReadOnlyList<AdminSettingDto> _displayAdminSettings = [];
    [ObservableProperty] private string _selectedSnapshotKey = string.Empty;

    // The announcement, offer and notice editor. Dates are yyyy-MM-dd text; a null id is a new item.
    [ObservableProperty] private Guid? _adminContentId;
    [ObservableProperty] private string _adminContentTitle = string.Empty;
    [ObservableProperty] private string _adminContentBody = string.Empty;
    [ObservableProperty] private string _adminContentStatus = string.Empty;
    [ObservableProperty] private string _adminContentAudience = string.Empty;
    [ObservableProperty] private string _adminContentStart = string.Empty;
    [ObservableProperty] private string _adminContentEnd = string.Empty;
    [ObservableProperty] private string _adminContentDiscountPreview = string.Empty;
    [ObservableProperty] private string? _adminContentError;
    [ObservableProperty] private string _messageTargetMode = string.Empty;
    public IReadOnlyCollection<string> MessageAudiences { get; } = new[] { "كل المشتركين", "Everyone" };

    // The catalog and category editor.
    [ObservableProperty] private string _editorTitle = string.Empty;
    [ObservableProperty] private string _editorDescription = string.Empty;
    [ObservableProperty] private string _editorCategory = string.Empty;
    [ObservableProperty] private string _editorGlyph = string.Empty;
    [ObservableProperty] private string _editorSearch = string.Empty;
    [ObservableProperty] private bool _editorIsActive = true;
}
