/*
 * Adds state fields to the shell view model, and the toolkit's source generator turns each
 * [ObservableProperty] field into a public property that raises change notifications when its
 * value changes.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Optimization;
using brivolin.Optimizer.Windows;
using Microsoft.Win32;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [ObservableProperty]
    private bool appsScanning;

    [ObservableProperty]
    private bool appsEmpty;

    /// <summary>
    /// The field is nullable, so any binding or code that reads the generated RainbowInstall
    /// property must handle a null value.
    /// </summary>
    [ObservableProperty]
    private RainbowSixInstall? rainbowInstall;

    [ObservableProperty]
    private bool rainbowBusy;

    [ObservableProperty]
    private bool rainbowApplyFailed;

    [ObservableProperty]
    private bool donationShowName;
}
