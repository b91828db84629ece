/*
 * Adds the selected optimizer row to the partial shell view model as state the view can bind to.
 */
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
    /// The toolkit generates a notifying SelectedOptimizer property from this field; null means no
    /// row is selected.
    /// </summary>
    [ObservableProperty] private OptimizerRow? _selectedOptimizer;
}
