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

    /// <summary>
    /// Each [ObservableProperty] field makes the CommunityToolkit source generator emit a public
    /// property named in PascalCase, such as SpeedError, that raises PropertyChanged when set. The
    /// class must stay partial so the generated half can attach, and bindings use the generated
    /// name, not this field.
    /// </summary>
    [ObservableProperty]

    private string speedError;



    [ObservableProperty]

    private IReadOnlyList<SpeedTestHistoryRow> speedHistory;



    [ObservableProperty]

    private IReadOnlyList<InstalledAppRow> displayedApps;



    [ObservableProperty]

    private string appQuery;



    [ObservableProperty]

    private string appFilter;



    [ObservableProperty]

    private string appSort;



    [ObservableProperty]

    private bool appsScanning;



    [ObservableProperty]

    private string appsStatus;



    [ObservableProperty]

    private bool appsEmpty;



    [ObservableProperty]

    private IReadOnlyList<LauncherRow> displayedLaunchers;



    [ObservableProperty]

    private string launcherQuery;



    [ObservableProperty]

    private string launcherFilter;



    [ObservableProperty]

    private string launchersStatus;



    /// <summary>
    /// The seven Rainbow lists below hold settings of the same type, one list per category, so each
    /// category can be bound on its own.
    /// </summary>
    [ObservableProperty]

    private RainbowSixInstall rainbowInstall;



    [ObservableProperty]

    private IReadOnlyList<RainbowSixSetting> rainbowSettings;



    [ObservableProperty]

    private IReadOnlyList<RainbowSixSetting> rainbowGraphics;



    [ObservableProperty]

    private IReadOnlyList<RainbowSixSetting> rainbowDisplay;



    [ObservableProperty]

    private IReadOnlyList<RainbowSixSetting> rainbowInput;



    [ObservableProperty]

    private IReadOnlyList<RainbowSixSetting> rainbowPerformance;



    [ObservableProperty]

    private IReadOnlyList<RainbowSixSetting> rainbowNetwork;



    [ObservableProperty]

    private IReadOnlyList<RainbowSixSetting> rainbowAdvanced;



    [ObservableProperty]

    private string rainbowStatus;



    [ObservableProperty]

    private string rainbowApplyLabel;



    [ObservableProperty]

    private bool rainbowBusy;



    /// <summary>
    /// Kept apart from RainbowStatus so a failed apply can be shown with a bool binding, without
    /// parsing the status text.
    /// </summary>
    [ObservableProperty]

    private bool rainbowApplyFailed;



    [ObservableProperty]

    private IReadOnlyList<DonationLeaderDto> donationLeaders;



    [ObservableProperty]

    private IReadOnlyList<DonationLeaderDto> donationRecent;



    /// <summary>
    /// Holds the preset amounts as plain decimals, and DonationPresetPicks holds them as pick rows.
    /// The two are separate properties, so setting one never updates the other.
    /// </summary>
    [ObservableProperty]

    private IReadOnlyList<decimal> donationPresets;



    [ObservableProperty]

    private IReadOnlyList<DonationPresetPick> donationPresetPicks;



    [ObservableProperty]

    private decimal donationAmount;



    [ObservableProperty]

    private string donationCustom;



    [ObservableProperty]

    private bool donationShowName;

}
