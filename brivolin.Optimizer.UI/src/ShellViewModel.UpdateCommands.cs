/*
 * Downloads the published installer, reports its progress through bound properties, launches it
 * and then shuts the application down. If the URL is missing or fails the safety check, or if any
 * step fails, it reports a status message instead.
 */
using System.Diagnostics;
using System.Windows;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer.UI;

public sealed partial class ShellViewModel
{
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private async Task ApplyUpdateAsync()
    {
        // Guards against a second run while a download is in progress.
        if (UpdateBusy) return;
        // Takes a snapshot so a change to Update during the await does not switch the target.
        UpdateInfo u = Update;
        if (string.IsNullOrWhiteSpace(u.DownloadUrl)
            || !UpdateInfo.IsSafeDownloadUrl(u.DownloadUrl))
        {
            UpdateStatus = "No HTTPS download URL is published yet.";
            return;
        }

        UpdateBusy = true;
        UpdateProgress = 0;
        UpdateProgressText = "Starting";
        UpdateStatus = "";
        // Progress<T> posts each report to the context it was created on, so the bound properties
        // are updated on the UI thread.
        var progress = new Progress<(int percent, string step)>(p =>
        {
            UpdateProgress = p.percent;
            UpdateProgressText = p.step;
        });
        try
        {
            (bool ok, string message, string path) =
                await _updates.DownloadInstallerAsync(u, progress).ConfigureAwait(true);
            // A reported failure or an empty path leaves the app running and shows the
            // downloader's message.
            if (!ok || string.IsNullOrWhiteSpace(path))
            {
                UpdateStatus = message;
                return;
            }

            UpdateStatus = "Starting Setup";
            // Shell execute opens the downloaded file; the shutdown request follows straight away,
            // and finally still clears the busy flag.
            Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            System.Windows.Application.Current?.Shutdown();
        }
        catch
        {
            // Any exception, including one from the launch, is reduced to a generic retry message.
            UpdateStatus = "Update failed. Try again.";
        }
        finally
        {
            UpdateBusy = false;
        }
    }
}
