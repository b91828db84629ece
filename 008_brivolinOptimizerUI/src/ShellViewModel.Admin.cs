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

    [ObservableProperty]
    private string _adminSection = SafetyCopy.AdminSectionOverview;

    [ObservableProperty] private AdminOverviewDto _adminMetrics;
    /// <summary>
    /// Starts as an empty list rather than null, so bindings and filters can enumerate it before
    /// any logs load.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<AdminLogRow> _adminLogs = [];
    [ObservableProperty] private AdminLogRow? _selectedAdminLog;
    [ObservableProperty] private string _adminLogQuery = string.Empty;
    /// <summary>
    /// The filter fields default to "All" and "Newest"; these strings are the values compared
    /// against, so renaming them changes filter matching.
    /// </summary>
    [ObservableProperty] private string _adminLogLevel = "All";
    [ObservableProperty] private string _adminLogSort = "Newest";
    [ObservableProperty] private string _adminLogCategory = "All";
    [ObservableProperty] private string _adminLogActor = "All";
}
