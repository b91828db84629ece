/*
 * Installs a launcher in one of two ways. With no direct address, the official page opens through
 * the shell; otherwise InstallAsync takes the row through download, setup and a final status.
 * DownloadFileAsync is the streaming step shared with UpdateClient: it reports percent and text,
 * and it deletes a partial file on failure. InstallAsync resumes with ConfigureAwait(true), and
 * Progress<T> posts its callbacks to the context captured when it is built, so row updates land on
 * the caller's context.
 */
using System.Diagnostics;

namespace brivolin.Optimizer.Application;

/// <summary>
/// Downloads official launcher installers from the vendor's HTTPS address, starts them and
/// reports Installed only when setup exits successfully. Entries without a direct address open
/// the official page instead.
/// </summary>
public sealed class DownloadManager
{
    /// <summary>
    /// Shared by every install so connections are reused; the 30-minute limit is far above
    /// HttpClient's default of 100 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Recomputed on each access; DownloadFileAsync creates the folder when needed.
    /// </summary>
    private static string Folder => Path.Combine(Path.GetTempPath(), "brivolin Optimizer", "Downloads");

    public async Task InstallAsync(LauncherRow row)
    {
        var definition = row.Definition;
        if (string.IsNullOrWhiteSpace(definition.DirectUrl))
        {
            Process.Start(new ProcessStartInfo(definition.OfficialPage) { UseShellExecute = true });
            row.Status = "Official page opened";
            return;
        }

        // Disposed when InstallAsync returns, so the row's bound source is valid only for this
        // run.
        using var cts = new CancellationTokenSource();
        row.BindCancel(cts);
        row.Busy = true;
        row.CanCancel = true;
        row.Progress = 0;
        row.Status = "Downloading";
        try
        {
            // GetFileName drops any directory part of FileName, so "sub\setup.exe" is saved as
            // Folder\setup.exe.
            var path = Path.Combine(Folder, Path.GetFileName(definition.FileName));
            await DownloadFileAsync(Http, definition.DirectUrl, path, new Progress<(int percent, string step)>(p =>
            {
                row.Progress = p.percent;
                row.ProgressText = p.step;
            }), cts.Token).ConfigureAwait(true);
            // Once the download is done, cancelling is no longer offered; the running installer is
            // not stopped by the token.
            row.CanCancel = false;
            row.Status = "Running setup";
            row.ProgressText = "Complete the installer window";
            using var setup = Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            // With shell execute, Process.Start can return null when no new process is created, so
            // the real outcome stays unknown.
            if (setup is null)
            {
                row.Status = "Setup started";
                return;
            }
            await setup.WaitForExitAsync().ConfigureAwait(true);
            // Only exit code 0 counts as installed; any other code shows "Setup did not finish".
            row.Status = setup.ExitCode == 0 ? "Installed" : "Setup did not finish";
            row.ProgressText = string.Empty;
        }
        catch (OperationCanceledException)
        {
            row.Status = "Cancelled";
            row.ProgressText = string.Empty;
        }
        catch (Exception)
        {
            // Any other failure lands here, including an address that is not HTTPS, an HTTP error
            // status, or a setup file that cannot be started.
            row.Status = "Download failed";
            row.ProgressText = string.Empty;
        }
        finally
        {
            // Runs on every path, so the row never stays busy or cancellable after a return or an
            // exception.
            row.Busy = false;
            row.CanCancel = false;
        }
    }

    /// <summary>
    /// Streams an absolute https URL to path, reporting percent (when the size is known) and the
    /// megabytes received. A partial file is deleted when the download fails or is cancelled.
    /// </summary>
    internal static async Task DownloadFileAsync(HttpClient http, string url, string path,
        IProgress<(int percent, string step)>? progress, CancellationToken ct)
    {
        // Checked before any folder or file is created, so a rejected address leaves nothing on
        // disk.
        if (!UpdateInfo.IsSafeDownloadUrl(url)) throw new InvalidOperationException("Only HTTPS downloads are allowed.");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        progress?.Report((0, "Connecting"));
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed in 80
            // KiB chunks rather than buffered in memory.
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // A non-2xx status throws here, and the catch below removes the file.
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                received += read;
                // Without a Content-Length, percent stays 0. With one, 52,428,800 of 104,857,600
                // bytes gives 50 and the text "Downloading 50.0 MB".
                var percent = total > 0 ? (int)(received * 100 / total.Value) : 0;
                progress?.Report((percent, $"Downloading {received / 1048576.0:0.0} MB"));
            }
            progress?.Report((100, "Downloaded"));
        }
        catch
        {
            // The using scope of target ends with the try block, so the file is closed before this
            // delete runs. Deleting a file that is missing does not throw, and any delete error is
            // swallowed so the original exception is rethrown.
            try { File.Delete(path); } catch { }
            throw;
        }
    }
}
