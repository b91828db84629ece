/*
 * Holds observable flags for account link state, the password-reset step and speed-test progress,
 * each exposed through a toolkit-generated property that raises change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty] private bool googleLinked;
    [ObservableProperty] private bool resetSent;
    [ObservableProperty] private bool speedRunning;
    [ObservableProperty] private bool speedHasResult;
    [ObservableProperty] private int speedPercent;
}
