/*
 * Takes read-only snapshots of running processes, Windows services and startup programs, and
 * toggles a startup program's enabled state. Each snapshot swallows per-item and per-source
 * failures, so a caller always gets a list, possibly partial or empty. Startup entries carry the
 * hive, key and value name of their StartupApproved record; Snapshot fills these in and SetEnabled
 * writes back to them.
 */
using System.Diagnostics;
using System.Management;
using Microsoft.Win32;

namespace brivolin.Optimizer.Windows;

public sealed class ServiceInfo
{
    public string Name { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string State { get; init; } = "";
    public string StartMode { get; init; } = "";
}

/// <summary>One program started with Windows, from a Run key or a Startup folder.</summary>
public sealed class StartupEntry
{
    public string Name { get; init; } = "";
    public string Location { get; init; } = "";
    public string Publisher { get; init; } = "";
    /// <summary>False when Task Manager's StartupApproved data marks the entry disabled.</summary>
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// Filled by StartupInspector.Snapshot and used by SetEnabled as this entry's StartupApproved
    /// location.
    /// </summary>
    internal RegistryHive ApprovedHive { get; init; }
    internal string ApprovedKey { get; init; } = "";
    internal string ApprovedName { get; init; } = "";
}

/// <summary>
/// Running processes, largest working set first. Processes that deny access are kept with blank
/// path and publisher.
/// </summary>
public static class ProcessInspector
{
    /// <summary>
    /// Each Process is disposed after its fields are copied. Each property read is guarded
    /// separately, so one denied property does not drop the process.
    /// </summary>
    public static IReadOnlyList<ProcessInfo> Snapshot()
    {
        var list = new List<ProcessInfo>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                string path = "", publisher = "";
                double cpuMs = 0;
                long workingSet = 0;
                // The company name comes from the main module's version info. When the module is
                // unreadable, both stay blank and Status becomes Access denied.
                try { path = p.MainModule?.FileName ?? ""; publisher = FileVersionInfo.GetVersionInfo(path).CompanyName ?? ""; } catch { }
                try { cpuMs = p.TotalProcessorTime.TotalMilliseconds; } catch { }
                try { workingSet = p.WorkingSet64; } catch { }
                list.Add(new ProcessInfo
                {
                    Pid = p.Id,
                    Name = p.ProcessName,
                    Path = path,
                    Publisher = publisher,
                    CpuMs = cpuMs,
                    WorkingSet = workingSet,
                    Status = path.Length == 0 ? "Access denied" : "Running"
                });
            }
        }
        // Processes whose working set could not be read keep 0 and sort last.
        return list.OrderByDescending(p => p.WorkingSet).ToList();
    }
}

/// <summary>Windows services from WMI Win32_Service; read only.</summary>
public static class ServiceInspector
{
    public static IReadOnlyList<ServiceInfo> Snapshot()
    {
        var list = new List<ServiceInfo>();
        try
        {
            // Only the four columns used below are requested from WMI.
            using var s = new ManagementObjectSearcher("SELECT Name, DisplayName, State, StartMode FROM Win32_Service");
            foreach (ManagementObject o in s.Get())
            {
                using (o)
                    list.Add(new ServiceInfo
                    {
                        Name = o["Name"]?.ToString() ?? "",
                        DisplayName = o["DisplayName"]?.ToString() ?? "",
                        State = o["State"]?.ToString() ?? "",
                        StartMode = o["StartMode"]?.ToString() ?? ""
                    });
            }
        }
        catch { }
        // A WMI failure leaves the list empty or partial. The output is ordered by display name,
        // ignoring case.
        return list.OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase).ToList();
    }
}

/// <summary>
/// Run keys (per user, per machine, 32-bit) and the two Startup folders, with the enabled state
/// from Explorer\StartupApproved.
/// </summary>
public static class StartupInspector
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";

    /// <summary>
    /// Enables or disables an entry the way Task Manager does, through its StartupApproved value
    /// (02 = enabled, 03 + FILETIME = disabled); the Run value or shortcut itself is kept.
    /// </summary>
    public static void SetEnabled(StartupEntry entry, bool enabled)
    {
        // Bytes 1 to 3 always stay zero, and an enabled value also leaves the timestamp bytes
        // zero.
        var data = new byte[12];
        data[0] = enabled ? (byte)2 : (byte)3;
        // The FILETIME fills bytes 4 to 11 in the machine's byte order.
        if (!enabled) BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        // The 64-bit view is used for every entry, matching the view IsEnabled reads.
        using var root = RegistryKey.OpenBaseKey(entry.ApprovedHive, RegistryView.Registry64);
        // CreateSubKey opens the StartupApproved subkey for writing and creates it if absent.
        // Registry errors propagate to the caller, unlike in the readers.
        using var key = root.CreateSubKey(entry.ApprovedKey, true);
        key.SetValue(entry.ApprovedName, data, RegistryValueKind.Binary);
    }

    /// <summary>
    /// Entries come in this order: user Run, machine Run, 32-bit machine Run, then the user and
    /// common Startup folders. Duplicates across sources are kept.
    /// </summary>
    public static IReadOnlyList<StartupEntry> Snapshot()
    {
        var list = new List<StartupEntry>();
        ReadRun(list, RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU", "Run");
        ReadRun(list, RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM", "Run");
        // The 32-bit view reads the redirected Run key, and its approval state lives under the
        // separate Run32 subkey.
        ReadRun(list, RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM (32-bit)", "Run32");
        ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.Startup), RegistryHive.CurrentUser);
        ReadFolder(list, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), RegistryHive.LocalMachine);
        return list;
    }

    private static void ReadRun(List<StartupEntry> list, RegistryHive hive, RegistryView view, string label, string approved)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var key = root.OpenSubKey(RunKey);
            if (key is null) return;
            // Every value name becomes one entry; non-string values are turned into text with
            // ToString before parsing.
            foreach (var name in key.GetValueNames())
            {
                var command = key.GetValue(name)?.ToString() ?? "";
                list.Add(new StartupEntry { Name = name, Location = $@"{label}\{RunKey}", Publisher = Publisher(command), Enabled = IsEnabled(hive, approved, name), ApprovedHive = hive, ApprovedKey = ApprovedKey + approved, ApprovedName = name });
            }
        }
        catch { }
    }

    private static void ReadFolder(List<StartupEntry> list, string folder, RegistryHive hive)
    {
        try
        {
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return;
            // desktop.ini is skipped, and every other file counts whatever its extension.
            foreach (var file in Directory.GetFiles(folder).Where(f => !f.EndsWith("desktop.ini", StringComparison.OrdinalIgnoreCase)))
            {
                var name = Path.GetFileName(file);
                // Approval is keyed by the full file name, while the displayed name drops the
                // extension.
                list.Add(new StartupEntry { Name = Path.GetFileNameWithoutExtension(file), Location = folder, Publisher = Publisher(file), Enabled = IsEnabled(hive, "StartupFolder", name), ApprovedHive = hive, ApprovedKey = ApprovedKey + "StartupFolder", ApprovedName = name });
            }
        }
        catch { }
    }

    /// <summary>The first byte of the StartupApproved data is even when enabled, odd when disabled.</summary>
    private static bool IsEnabled(RegistryHive hive, string approved, string name)
    {
        try
        {
            using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var key = root.OpenSubKey(ApprovedKey + approved);
            // A missing value, a non-byte value or an empty array counts as enabled. A first byte
            // of 2 is even, so the entry is enabled; 3 is odd, so it is disabled.
            return key?.GetValue(name) is not byte[] { Length: > 0 } data || (data[0] & 1) == 0;
        }
        catch { return true; }
    }

    /// <summary>
    /// Extracts the executable from a command line. A quoted path runs to the next quote, so
    /// "C:\A\app.exe" /s gives C:\A\app.exe. An unquoted one is cut right after the first .exe, so
    /// C:\A\app.exe -x gives C:\A\app.exe. Otherwise the whole string is used.
    /// </summary>
    private static string Publisher(string command)
    {
        try
        {
            var exe = command.StartsWith('"') ? command[1..].Split('"')[0]
                : command.Contains(".exe", StringComparison.OrdinalIgnoreCase) ? command[..(command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4)]
                : command;
            // Environment variables are expanded before the existence check, so a value such as
            // %ProgramFiles% resolves.
            exe = Environment.ExpandEnvironmentVariables(exe);
            // Blank when the file does not exist or has no company name.
            return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).CompanyName ?? "" : "";
        }
        catch { return ""; }
    }
}
