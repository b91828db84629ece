/*
 * Builds a static hardware description by running one WMI query per class (processor, video
 * controller, baseboard, operating system, computer system, disk drive) and folding the rows into
 * a HardwareSnapshot. LiveTelemetry is a separate record of usage readings. Query copies each WMI
 * object into a dictionary keyed by the requested property names. On any exception it returns only
 * the rows added so far. Text, ToLong and Or then turn nulls, unconvertible values and blank
 * strings into "", 0 and "Unknown", so a missing class or bad value leaves a field at "Unknown"
 * instead of making Detect throw.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Management;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// Static hardware description; each text field reads "Unknown" until filled in.
/// </summary>
public sealed class HardwareSnapshot
{
    public string Cpu { get; init; } = "Unknown";
    public string Gpu { get; init; } = "Unknown";
    public string Motherboard { get; init; } = "Unknown";
    public string Ram { get; init; } = "Unknown";
    /// <summary>
    /// Zero when the total-memory query gave no row or a value that could not be converted; Ram
    /// then reads "Unknown".
    /// </summary>
    public long RamBytes { get; init; }
    public string Storage { get; init; } = "Unknown";
    public string Displays { get; init; } = "Unknown";
    public string Windows { get; init; } = "Unknown";
    public string GpuDriver { get; init; } = "Unknown";
}

/// <summary>
/// Live usage readings; each Available or Up flag tells whether the matching numbers are real, and
/// the text fields keep their "Unavailable" defaults otherwise.
/// </summary>
public sealed class LiveTelemetry
{
    public bool CpuUsageAvailable { get; init; }
    /// <summary>
    /// Meaningful only when CpuUsageAvailable is true; otherwise it stays at zero.
    /// </summary>
    public double CpuPercent { get; init; }
    public string CpuPercentText { get; init; } = "Unavailable";
    public string CpuClockText { get; init; } = "Unavailable";
    public string CpuName { get; init; } = "Unavailable";
    public string CpuCoresText { get; init; } = "Unavailable";
    /// <summary>
    /// The temperature texts default to a failure message rather than "Unavailable", unlike the
    /// other text fields.
    /// </summary>
    public string CpuTempText { get; init; } = "Unable to read CPU temperature";
    public string CpuDetail { get; init; } = string.Empty;

    public bool GpuUsageAvailable { get; init; }
    /// <summary>
    /// Meaningful only when GpuUsageAvailable is true; GpuError can explain why it was not read.
    /// </summary>
    public double GpuPercent { get; init; }
    public string GpuName { get; init; } = "Unavailable";
    public string GpuPercentText { get; init; } = "Unavailable";
    public string GpuTempText { get; init; } = "Unable to read GPU temperature";
    public string VramText { get; init; } = "Unavailable";
    public string GpuClockText { get; init; } = "Unavailable";
    public string GpuDetail { get; init; } = string.Empty;
    public string GpuError { get; init; } = string.Empty;

    public bool RamAvailable { get; init; }
    /// <summary>
    /// Meaningful only when RamAvailable is true; RamError can explain a failed read.
    /// </summary>
    public double RamPercent { get; init; }
    public string RamUsedText { get; init; } = "Unavailable";
    public string RamTotalText { get; init; } = "Unavailable";
    public string RamFreeText { get; init; } = "Unavailable";
    public string RamLine { get; init; } = "Unavailable";
    public string RamError { get; init; } = string.Empty;

    public bool NetworkUp { get; init; }
    public string NetworkType { get; init; } = "Unavailable";
    public string NetworkStatus { get; init; } = "Unavailable";
    public string ConnectionLine { get; init; } = "Unavailable";
}

/// <summary>
/// Reads the static hardware description from WMI. Nothing is cached; each call queries again.
/// </summary>
public static class HardwareDetector
{
    /// <summary>
    /// Runs the blocking WMI queries on the thread pool; the token can stop a run that has not
    /// started, but it does not interrupt Detect once running.
    /// </summary>
    public static Task<HardwareSnapshot> DetectAsync(CancellationToken cancellationToken = default)
        => Task.Run(Detect, cancellationToken);

    public static HardwareSnapshot Detect()
    {
        // These video controller rows are reused for the GPU names, the driver version and the
        // display modes, so one query serves all three.
        var gpus = Query("Win32_VideoController", "Name", "DriverVersion", "CurrentHorizontalResolution", "CurrentVerticalResolution", "CurrentRefreshRate");
        var board = Query("Win32_BaseBoard", "Manufacturer", "Product").FirstOrDefault();
        var os = Query("Win32_OperatingSystem", "Caption", "BuildNumber").FirstOrDefault();
        var ramBytes = Query("Win32_ComputerSystem", "TotalPhysicalMemory").Select(r => ToLong(r["TotalPhysicalMemory"])).FirstOrDefault();
        var disks = Query("Win32_DiskDrive", "Model", "Size").Select(d => $"{Text(d["Model"])} ({FormatBytes(ToLong(d["Size"]))})").ToList();
        // Controllers reporting no current horizontal resolution are skipped, so each entry comes
        // from a controller with an active mode, e.g. "1920 × 1080 @ 144 Hz".
        var displays = gpus.Where(g => ToLong(g["CurrentHorizontalResolution"]) > 0)
            .Select(g => $"{g["CurrentHorizontalResolution"]} × {g["CurrentVerticalResolution"]} @ {g["CurrentRefreshRate"]} Hz").ToList();
        // GpuDriver takes only the first controller's driver even when several GPUs are listed;
        // the Motherboard text is trimmed so a blank manufacturer or product leaves no stray
        // space.
        return new HardwareSnapshot
        {
            Cpu = Or(Query("Win32_Processor", "Name").Select(p => Text(p["Name"])).FirstOrDefault()),
            Gpu = Or(string.Join(", ", gpus.Select(g => Text(g["Name"])).Where(n => n.Length > 0))),
            GpuDriver = Or(gpus.Select(g => Text(g["DriverVersion"])).FirstOrDefault()),
            Motherboard = board is null ? "Unknown" : Or($"{Text(board["Manufacturer"])} {Text(board["Product"])}".Trim()),
            Ram = ramBytes > 0 ? FormatBytes(ramBytes) : "Unknown",
            RamBytes = ramBytes,
            Storage = Or(string.Join(", ", disks)),
            Displays = Or(string.Join(", ", displays)),
            Windows = os is null ? "Unknown" : Or($"{Text(os["Caption"])} (build {Text(os["BuildNumber"])})")
        };
    }

    /// <summary>Binary units up to GB, e.g. 17 072 495 616 bytes gives "15.9 GB".</summary>
    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB"];
        double value = bytes;
        var unit = 0;
        // Divides until the value is below 1024 or the GB unit is reached, so larger sizes stay in
        // GB, e.g. 2 TiB gives "2048.0 GB".
        while (Math.Abs(value) >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        // Sizes under 1024 are printed from the original long, with no decimal.
        return unit == 0 ? $"{bytes} B" : $"{value:0.0} {units[unit]}";
    }

    /// <summary>
    /// The property names serve both as the WMI SELECT list and as the dictionary keys, so callers
    /// index rows by the names they requested.
    /// </summary>
    private static List<Dictionary<string, object?>> Query(string cls, params string[] props)
    {
        var rows = new List<Dictionary<string, object?>>();
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {string.Join(", ", props)} FROM {cls}");
            // Caps each query at one second, so a slow WMI provider cannot stall Detect for long.
            s.Options.Timeout = TimeSpan.FromSeconds(1);
            foreach (ManagementObject o in s.Get())
                using (o) rows.Add(props.ToDictionary(p => p, p => (object?)o[p]));
        }
        catch { }
        return rows;
    }

    private static string Text(object? value) => value?.ToString()?.Trim() ?? "";
    /// <summary>
    /// Returns 0 for null or for any value Convert.ToInt64 rejects, so a bad Size or memory reading
    /// becomes 0 instead of an exception.
    /// </summary>
    private static long ToLong(object? value) { try { return value is null ? 0 : Convert.ToInt64(value); } catch { return 0; } }
    private static string Or(string? text) => string.IsNullOrWhiteSpace(text) ? "Unknown" : text;
}
