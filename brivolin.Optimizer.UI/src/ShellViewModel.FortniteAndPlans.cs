/*
 * Holds observable state for the detected Fortnite install, a live-switch confirmation flag and
 * the chosen public billing plan with its auto-renew choice. RefreshFortniteLabels reads Fortnite
 * when it builds the install labels.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using brivolin.Optimizer.Application;
using Microsoft.Win32;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Optimization;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty] private FortniteInstall? fortnite;
    [ObservableProperty] private bool confirmLiveSwitch;
    [ObservableProperty] private BillingPlanDto? selectedPublicPlan;
    [ObservableProperty] private bool autoRenewCheckout;
}
