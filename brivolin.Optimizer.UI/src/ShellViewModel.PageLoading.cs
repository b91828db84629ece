/*
 * Loads the data each shell page needs when it is opened, choosing a loader by page name and
 * filling the view model's observable properties. Every load carries an epoch and a cancellation
 * token, and after most awaits it stops if StillCurrent returns false, so a superseded navigation
 * writes no further state. Dashboard, Optimizer, Premium and Admin are cached by a name in
 * _warmPages plus a timestamp field, and other pages skip work while their collections are already
 * filled. Cancellation is swallowed, and other failures only set a generic status while the load
 * is still current.
 */
using System.Diagnostics;
using System.Security.Principal;
using System.Windows;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Hardware;
using brivolin.Optimizer.Network;
using brivolin.Optimizer.Optimization;
using brivolin.Optimizer.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Handles the page names listed in the switch and does nothing for any other name, so unknown
    /// pages load nothing and raise no error.
    /// </summary>
    private async Task LoadPageDataAsync(string page, int epoch, CancellationToken cancellationToken)
    {
        try
        {
            switch (page)
            {
                case "Dashboard":
                    // Skips the reload if the dashboard was loaded under 12 seconds ago: stamped
                    // at t=0, a visit at t=10 returns at once, while one at t=13 refreshes. The
                    // stamp and warm flag are set only after a load that is still current, so a
                    // cancelled load leaves the page cold.
                    if (_warmPages.Contains("Dashboard") && DateTimeOffset.UtcNow - _dashboardStamp < TimeSpan.FromSeconds(12)) return;
                    await RefreshDashboardCoreAsync(cancellationToken);
                    if (!StillCurrent(epoch, cancellationToken)) return;
                    _dashboardStamp = DateTimeOffset.UtcNow;
                    _warmPages.Add("Dashboard");
                    break;
                case "Optimizer":
                case "Tweaks":
                case "TweaksApplied":
                case "TweaksAll":
                case "TweaksRecommended":
                case "TweaksFavorites":
                    // Re-filters the list already held so the view updates before any fetch; all
                    // six tweak page names share the single "Optimizer" warm key, so warming one
                    // warms them all.
                    if (Optimizers.Count > 0)
                        ApplyDisplayFilter();
                    if (Optimizers.Count == 0 || !_warmPages.Contains("Optimizer"))
                    {
                        await RefreshCatalogCoreAsync(false, false, cancellationToken);
                        if (!StillCurrent(epoch, cancellationToken)) return;
                        _warmPages.Add("Optimizer");
                    }
                    break;
                case "Launchers":
                case "Crosshair":
                case "Memory":
                case "Windows":
                case "Tweak":
                case "RainbowSix":
                case "Background":
                case "Apps":
                case "Donation":
                    await LoadToolsPageAsync(page, epoch, cancellationToken);
                    break;
                case "Privacy":
                    OptimizerCategory = "Privacy";
                    ApplyDisplayFilter();
                    // Privacy sets its category and refreshes the catalog on every visit, with no
                    // cache check.
                    await RefreshCatalogCoreAsync(false, false, cancellationToken);
                    break;
                case "Help":
                    HelpTopics = PageCatalog.Help;
                    break;
                case "Startup":
                    // Startup entries are fetched only while the collection is empty, so later
                    // visits show the first snapshot.
                    if (Startup.Count == 0)
                    {
                        Startup = await Task.Run(() => StartupInspector.Snapshot(), cancellationToken);
                    }
                    break;
                case "Activity":
                    // The 8-second cache applies only when History has entries; an empty history
                    // is re-read on every visit.
                    if (History.Count > 0 && DateTimeOffset.UtcNow - _activityStamp < TimeSpan.FromSeconds(8)) return;
                    History = await Task.Run(() => _history.List(), cancellationToken);
                    // Backups are listed on the calling thread, unlike the history read above.
                    Backups = _backups.List();
                    if (!StillCurrent(epoch, cancellationToken)) return;
                    // The log view shows at most the first 80 history entries, one line each with
                    // a universal-format timestamp and OK or FAIL.
                    LogsText = string.Join(Environment.NewLine,
                        History.Take(80).Select(h => $"{h.Timestamp:u} {h.Action} {h.OptimizerName} {(h.Succeeded ? "OK" : "FAIL")} {h.Message}"));
                    _activityStamp = DateTimeOffset.UtcNow;
                    break;
                case "Hardware":
                    Status = Hardware == null ? "Scanning Hardware..." : "Hardware";
                    // Nothing is fetched when both the hardware snapshot and the process list are
                    // already held.
                    if (Hardware != null && Processes.Count > 0)
                    {
                        Status = "Hardware";
                        break;
                    }
                    var needSnap = Hardware == null;
                    var needProcs = Processes.Count == 0;
                    // One background run fetches only the missing parts and returns null for the
                    // rest, so the assignments below overwrite just what was fetched; the process
                    // list is capped at 90 entries.
                    var hwResult = await Task.Run(() =>
                    {
                        var snap = needSnap ? _hardware.Snapshot() : null;
                        var live = needSnap ? _hardware.SampleLive() : null;
                        var procs = needProcs
                            ? ProcessInspector.Snapshot().Take(90).Select(p => new ProcessInfo(p.Pid, p.Name)).ToList()
                            : null;
                        return (snap, live, procs);
                    }, cancellationToken);
                    if (!StillCurrent(epoch, cancellationToken)) return;
                    if (hwResult.snap != null) Hardware = hwResult.snap;
                    if (hwResult.live != null) Live = hwResult.live;
                    if (hwResult.procs != null) Processes = hwResult.procs;
                    // A null snapshot after the fetch means the scan produced nothing, so the
                    // status reports the data as unavailable.
                    Status = Hardware == null ? "Information temporarily unavailable" : "Hardware";
                    break;
                case "Display":
                    // When the display section is hidden, the page is redirected to Dashboard
                    // using the same 12-second cache rule as the Dashboard case.
                    if (!ShowDisplaySection)
                    {
                        CurrentPage = "Dashboard";
                        Status = "Dashboard";
                        ApplyPageInfo("Dashboard");
                        if (_warmPages.Contains("Dashboard") && DateTimeOffset.UtcNow - _dashboardStamp < TimeSpan.FromSeconds(12)) break;
                        await RefreshDashboardCoreAsync(cancellationToken);
                        if (!StillCurrent(epoch, cancellationToken)) return;
                        _dashboardStamp = DateTimeOffset.UtcNow;
                        _warmPages.Add("Dashboard");
                        break;
                    }
                    await DisplayGpu.LoadAsync(cancellationToken);
                    if (!StillCurrent(epoch, cancellationToken)) return;
                    // Telemetry starts only after a GPU load that is still current, so a stale
                    // navigation never starts it.
                    DisplayGpu.StartTelemetry();
                    break;
                case "Services":
                    if (Services.Count == 0)
                    {
                        // Services and startup entries are read together on first visit; this also
                        // replaces any Startup list loaded earlier by the Startup page.
                        var (svcs, start) = await Task.Run(() => (ServiceInspector.Snapshot(), StartupInspector.Snapshot()), cancellationToken);
                        if (!StillCurrent(epoch, cancellationToken)) return;
                        Services = svcs;
                        Startup = start;
                    }
                    break;
                case "Network":
                    if (Adapters.Count == 0)
                    {
                        Adapters = await Task.Run(() => _network.Adapters(), cancellationToken);
                    }
                    // The speed test page is loaded on every visit, even when adapters are already
                    // held.
                    LoadSpeedTestPage();
                    break;
                case "Fortnite":
                    if (Fortnite == null)
                    {
                        // Detection runs while Fortnite is null, so a detection that yields null
                        // is retried on the next visit.
                        Fortnite = await Task.Run(FortniteDetector.Detect, cancellationToken);
                    }
                    if (!StillCurrent(epoch, cancellationToken)) return;
                    GamingModeStatus = _gaming.Mode.ToString() + (_gaming.IsSessionActive ? " (session active)" : "");
                    RefreshFortniteLabels();
                    ApplyDisplayFilter();
                    await RefreshCatalogCoreAsync(false, false, cancellationToken);
                    break;
                case "Performance":
                    OptimizerCategory = "Performance";
                    ApplyDisplayFilter();
                    // Hardware and live samples are fetched together only when no snapshot exists
                    // yet; otherwise the existing Live values stay.
                    if (Hardware == null)
                    {
                        var perf = await Task.Run(() => (_hardware.Snapshot(), _hardware.SampleLive()), cancellationToken);
                        if (!StillCurrent(epoch, cancellationToken)) return;
                        Hardware = perf.Item1;
                        Live = perf.Item2;
                    }
                    await RefreshCatalogCoreAsync(false, false, cancellationToken);
                    break;
                case "Settings":
                    // Rebuilds the report when it is empty or still shows the placeholder, for
                    // example after an earlier build was cancelled midway.
                    if (string.IsNullOrWhiteSpace(DiagnosticsReport) || DiagnosticsReport == "Loading...")
                    {
                        DiagnosticsReport = "Loading...";
                        DiagnosticsReport = await Task.Run(BuildDiagnostics, cancellationToken);
                    }
                    // This call is not awaited, so its work and any failure fall outside this try
                    // block.
                    LoadSettingsExtrasAsync();
                    break;
                case "Account":
                    // Account data is refreshed on every visit; billing is refreshed only if the
                    // account refresh is still current.
                    await RefreshAccountSnapshotAsync(cancellationToken, true);
                    if (!StillCurrent(epoch, cancellationToken)) return;
                    await RefreshBillingAsync();
                    break;
                case "Premium":
                    // Premium reuses account and billing data for 20 seconds after a current load.
                    if (_warmPages.Contains("Premium") && DateTimeOffset.UtcNow - _premiumStamp < TimeSpan.FromSeconds(20)) break;
                    await RefreshAccountSnapshotAsync(cancellationToken, true);
                    if (!StillCurrent(epoch, cancellationToken)) return;
                    await RefreshBillingAsync();
                    _premiumStamp = DateTimeOffset.UtcNow;
                    _warmPages.Add("Premium");
                    break;
                case "Admin":
                    // Admin data is cached for 8 seconds after a load that is still current.
                    if (_warmPages.Contains("Admin") && DateTimeOffset.UtcNow - _adminStamp < TimeSpan.FromSeconds(8)) break;
                    await LoadAdminSectionDataAsync();
                    if (!StillCurrent(epoch, cancellationToken)) return;
                    _adminStamp = DateTimeOffset.UtcNow;
                    _warmPages.Add("Admin");
                    break;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            // Failures from a superseded load are dropped so they cannot overwrite the status of
            // the page now shown.
            if (StillCurrent(epoch, cancellationToken))
                Status = "Information temporarily unavailable";
        }
    }
}
