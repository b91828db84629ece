namespace brivolin.Optimizer.Application;

/// <summary>
/// An update the server publishes through the remote configuration. DownloadUrl is empty until a
/// download is published.
/// </summary>
public sealed class UpdateInfo
{
    public string Version { get; set; } = string.Empty;
    public bool Mandatory { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;

    /// <summary>Absolute https addresses only, like ApiOptions.IsHttpsUrl.</summary>
    public static bool IsSafeDownloadUrl(string? url) => ApiOptions.IsHttpsUrl(url);
}

/// <summary>Downloads a published installer over HTTPS into the temp folder.</summary>
public sealed class UpdateClient
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Expected failures come back as ok false with a message for the user; the returned path is
    /// the installer to start.
    /// </summary>
    public async Task<(bool ok, string message, string path)> DownloadInstallerAsync(UpdateInfo info,
        IProgress<(int percent, string step)> progress, CancellationToken ct = default)
    {
        if (!UpdateInfo.IsSafeDownloadUrl(info.DownloadUrl))
            return (false, "No HTTPS download URL is published yet.", string.Empty);

        var name = Path.GetFileName(new Uri(info.DownloadUrl).AbsolutePath);
        if (string.IsNullOrWhiteSpace(name)) name = "brivolin-setup.exe";
        var path = Path.Combine(Path.GetTempPath(), "brivolin Optimizer", "Update", name);
        try
        {
            await DownloadManager.DownloadFileAsync(Http, info.DownloadUrl, path, progress, ct).ConfigureAwait(false);
            return (true, "Downloaded", path);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return (false, "Update download cancelled.", string.Empty);
        }
        catch (Exception)
        {
            return (false, "Update download failed. Try again.", string.Empty);
        }
    }
}
