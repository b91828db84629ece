/*
 * Runs a RAM cache cleanup from the UI. It reads live memory, puts the row into a busy state and
 * runs the clean on a thread-pool thread while progress reports move the bar. It then records the
 * outcome in history, refreshes live figures and shows a toast. Once cleaning starts, the finally
 * block clears the busy flag and starts the cooldown, whether the clean succeeded or threw.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel : ObservableObject
{
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    async Task RunRamCleanAsync()
    {
        // Blocks re-entry while a run is in progress or running is disabled.
        if (_ramBusy || !RamCanRun)
            return;

        var live = _ram.Read();
        // A failed pre-read returns before any busy state is set, so nothing needs undoing.
        if (!live.Ok)
        {
            ApplyRamUnavailable();
            PushToast("RAM cleanup could not be completed.", "err");
            return;
        }

        _ramBusy = true;
        RamCanRun = false;
        RamStatus = "Cleaning...";
        RamButtonLabel = "Cleaning...";
        RamShowProgress = true;
        RamProgress = 8;
        RamResult = string.Empty;
        RamBeforeUsed = live.UsedText;
        RamBeforeAvailable = live.AvailableText;
        SyncRamRow();

        // Progress<int> posts reports to the context it was created on, so these property updates
        // run on the UI thread. Out-of-range values are clamped, so a report of 120 shows as 100.
        var progress = new Progress<int>(percent =>
        {
            RamProgress = Math.Clamp(percent, 0, 100);
            SyncRamRow();
        });

        try
        {
            var result = await Task.Run(() => _ram.Clean(CancellationToken.None, progress));

            ApplyRamUi(result);

            // Before or after text stays empty when that snapshot read failed.
            _history.Append(new OptimizationHistoryEntry
            {
                OptimizerId = "mem-clean-ram-cache",
                OptimizerName = "Clean RAM Cache",
                Action = "Apply",
                BeforeState = result.Before.Ok ? $"{result.Before.UsedText} used / {result.Before.AvailableText} available" : string.Empty,
                AfterState = result.After.Ok ? $"{result.After.UsedText} used / {result.After.AvailableText} available" : string.Empty,
                Succeeded = result.Succeeded,
                Message = result.Message
            });

            await TickLiveAsync();

            PushToast(result.Succeeded ? result.Summary : "RAM cleanup could not be completed.", result.Succeeded ? "ok" : "err");
        }
        catch
        {
            // Any exception from cleaning, the history append or the live refresh ends here in the
            // failed state.
            ApplyRamFailed();
            PushToast("RAM cleanup could not be completed.", "err");
        }
        finally
        {
            _ramBusy = false;
            RamShowProgress = false;
            // The cooldown starts after every attempt that got past the pre-read, whether it
            // succeeded or failed.
            _ramCooldownTimer.Start();
            TickRamCooldown();
            SyncRamRow();
        }
    }
}
