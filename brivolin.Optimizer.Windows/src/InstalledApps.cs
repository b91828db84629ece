using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;

namespace brivolin.Optimizer.Windows;

/// <summary>A program registered under a Windows Uninstall key.</summary>
public sealed class InstalledAppInfo
{
    public string Name { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string Version { get; init; } = "";
    public string InstallLocation { get; init; } = "";
    public string SizeText { get; init; } = "Unknown";
    public long EstimatedSizeBytes { get; init; }
    public DateTimeOffset? InstalledAt { get; init; }
    /// <summary>System components, entries without an uninstaller and this program itself.</summary>
    public bool Protected { get; init; }
    public string Kind { get; init; } = "";
    internal string UninstallCommand { get; init; } = "";
    internal RegistryHive Hive { get; init; }
    internal RegistryView View { get; init; }
    internal string KeyPath { get; init; } = "";
}

/// <summary>
/// Scans the Uninstall registrations (per machine 64/32-bit and per user) and runs the registered
/// uninstaller. Nothing is deleted by hand.
/// </summary>
public static class InstalledApps
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    public static IReadOnlyList<InstalledAppInfo> Scan()
    {
        var apps = new List<InstalledAppInfo>();
        Read(apps, RegistryHive.LocalMachine, RegistryView.Registry64, "Machine (64-bit)");
        Read(apps, RegistryHive.LocalMachine, RegistryView.Registry32, "Machine (32-bit)");
        Read(apps, RegistryHive.CurrentUser, RegistryView.Registry64, "Current user");
        return apps.GroupBy(a => (a.Name.ToUpperInvariant(), a.Version)).Select(g => g.First())
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Starts the registered uninstaller and waits for it. Succeeds only when the registration is
    /// gone afterwards.
    /// </summary>
    public static async Task<(bool ok, string message)> UninstallAsync(InstalledAppInfo app, CancellationToken ct)
    {
        if (app.Protected) return (false, $"{app.Name} is protected and cannot be removed here.");
        var command = Environment.ExpandEnvironmentVariables(app.UninstallCommand.Trim());
        string exe, args;
        if (command.StartsWith('"'))
        {
            var end = command.IndexOf('"', 1);
            exe = end > 0 ? command[1..end] : command.Trim('"');
            args = end > 0 ? command[(end + 1)..].Trim() : "";
        }
        else
        {
            var at = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            exe = at > 0 ? command[..(at + 4)] : command;
            args = at > 0 ? command[(at + 4)..].Trim() : "";
        }
        try
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = true });
            if (p is null) return (false, "The uninstaller could not be started.");
            await p.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (false, "The uninstaller could not be started: " + ex.Message); }

        using var root = RegistryKey.OpenBaseKey(app.Hive, app.View);
        using var key = root.OpenSubKey(app.KeyPath);
        return key is null ? (true, $"{app.Name} was uninstalled.") : (false, $"{app.Name} is still registered; the uninstaller did not finish removing it.");
    }

    private static void Read(List<InstalledAppInfo> apps, RegistryHive hive, RegistryView view, string kind)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(UninstallKey);
            if (uninstall is null) return;
            foreach (var sub in uninstall.GetSubKeyNames())
            {
                using var key = uninstall.OpenSubKey(sub);
                var name = key?.GetValue("DisplayName") as string;
                // Updates and patches register under their parent product.
                if (key is null || string.IsNullOrWhiteSpace(name) || key.GetValue("ParentKeyName") is not null) continue;
                var publisher = key.GetValue("DisplayPublisher") as string ?? key.GetValue("Publisher") as string ?? "";
                var uninstallCommand = key.GetValue("UninstallString") as string ?? "";
                var sizeKb = key.GetValue("EstimatedSize") is int kb ? kb : 0;
                apps.Add(new InstalledAppInfo
                {
                    Name = name.Trim(),
                    Publisher = publisher.Trim(),
                    Version = key.GetValue("DisplayVersion") as string ?? "",
                    InstallLocation = key.GetValue("InstallLocation") as string ?? "",
                    EstimatedSizeBytes = sizeKb * 1024L,
                    SizeText = sizeKb > 0 ? HardwareDetector.FormatBytes(sizeKb * 1024L) : "Unknown",
                    InstalledAt = DateTime.TryParseExact(key.GetValue("InstallDate") as string, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? new DateTimeOffset(date) : null,
                    Protected = key.GetValue("SystemComponent") is 1
                        || string.IsNullOrWhiteSpace(uninstallCommand)
                        || name.StartsWith("brivolin", StringComparison.OrdinalIgnoreCase)
                        || (publisher.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) && name.StartsWith("Windows", StringComparison.OrdinalIgnoreCase)),
                    Kind = kind,
                    UninstallCommand = uninstallCommand,
                    Hive = hive,
                    View = view,
                    KeyPath = $@"{UninstallKey}\{sub}"
                });
            }
        }
        catch { }
    }
}
