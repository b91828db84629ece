using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Optimization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Windows;
namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// The profile starts at Balanced until the user picks another one.
    /// </summary>
    [ObservableProperty] private string _selectedProfile = OptimizationProfiles.Balanced;
    /// <summary>
    /// Every list starts as an empty collection instead of null, so views and code can enumerate
    /// before the first refresh. Each refresh replaces the whole list, which raises one change
    /// notification.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<OptimizerRow> _optimizers = [];
    [ObservableProperty] private OptimizerRow? _selectedOptimizer;
    [ObservableProperty] private IReadOnlyList<ProcessInfo> _processes = [];
    [ObservableProperty] private IReadOnlyList<ServiceInfo> _services = [];
    [ObservableProperty] private IReadOnlyList<StartupEntry> _startup = [];
    [ObservableProperty] private IReadOnlyList<BackupRecord> _backups = [];
    [ObservableProperty] private IReadOnlyList<OptimizationHistoryEntry> _history = [];
    [ObservableProperty] private IReadOnlyList<NetworkAdapterInfo> _adapters = [];
    /// <summary>
    /// The reports show placeholder text until a latency test or diagnostics run fills them in.
    /// </summary>
    [ObservableProperty] private string _latencyReport = SafetyCopy.NetworkLatencyPlaceholder;
    [ObservableProperty] private string _diagnosticsReport = SafetyCopy.DiagnosticsPlaceholder;
    [ObservableProperty] private string _logsText = string.Empty;
}
