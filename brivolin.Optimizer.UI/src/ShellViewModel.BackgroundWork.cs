/*
 * Helpers for the shell view model's background work: they read history, network adapters,
 * hardware, services, startup entries and processes through instance fields or static inspectors,
 * and feed results back into bound properties. Samplers return tuples so one call can bring back
 * several readings. Progress callbacks write straight into properties. The toast helper waits,
 * then hides the toast on the UI dispatcher unless cancelled.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Application;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    private IReadOnlyList<OptimizationHistoryEntry> GetHistory() => _history.List();
    private IReadOnlyList<NetworkAdapterInfo> GetAdapters() => _network.Adapters();

    /// <summary>
    /// Takes the static snapshot first, then the live sample, and returns both together.
    /// </summary>
    private (HardwareSnapshot Snap, LiveTelemetry Telemetry) SampleHardwareTick()
    {
        var snap = _hardware.Snapshot();
        var telemetry = _hardware.SampleLive();
        return (snap, telemetry);
    }

    private void ReportUpdateProgress((int Percent, string Text) p)
    {
        UpdateProgress = p.Percent;
        UpdateProgressText = p.Text;
    }

    private static IReadOnlyList<StartupEntry> SnapshotStartup() => StartupInspector.Snapshot();

    /// <summary>
    /// Space-separated line: universal sortable ("u") timestamp, action, optimizer name, OK or
    /// FAIL, then the message.
    /// </summary>
    private static string FormatHistoryEntry(OptimizationHistoryEntry h) =>
        $"{h.Timestamp:u} {h.Action} {h.OptimizerName} {(h.Succeeded ? "OK" : "FAIL")} {h.Message}";

    private static (IReadOnlyList<ServiceInfo> Services, IReadOnlyList<StartupEntry> Startup) SnapshotServicesAndStartup() =>
        (ServiceInspector.Snapshot(), StartupInspector.Snapshot());

    /// <summary>
    /// Exact, case-sensitive match on InternalId.
    /// </summary>
    private static bool IsProMonthlyPlan(BillingPlanDto p) => p.InternalId == "pro-monthly";

    /// <summary>Per-tick sampler result; parts not needed by the UI are left null.</summary>
    private (HardwareSnapshot? Snap, LiveTelemetry? Telemetry, IReadOnlyList<ProcessInfo>? TopProcesses) SampleTick(bool needSnap, bool needProcs)
    {
        var snap = needSnap ? _hardware.Snapshot() : null;
        // Telemetry follows needSnap too, so needSnap false leaves both Snap and Telemetry null.
        var telemetry = needSnap ? _hardware.SampleLive() : null;
        var processes = needProcs ? ProcessInspector.Snapshot() : null;
        return (snap, telemetry, processes);
    }

    private void OnRamProgress(int value) => RamProgress = value;

    /// <summary>
    /// Passes CancellationToken.None, so this clean cannot be cancelled from here.
    /// </summary>
    private RamCleanResult CleanRam(Progress<int> progress) =>
        _ram.Clean(CancellationToken.None, progress);

    private async Task HideToastAfterDelayAsync(CancellationToken token)
    {
        try
        {
            // Cancelling the token during the 2800 ms wait throws TaskCanceledException, which the
            // catch below swallows.
            await Task.Delay(2800, token);
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Checked again because cancellation can arrive after the delay ends but before
                // the dispatcher runs this callback.
                if (!token.IsCancellationRequested)
                    ToastVisible = false;
            });
        }
        catch (TaskCanceledException)
        {
        }
    }
}
