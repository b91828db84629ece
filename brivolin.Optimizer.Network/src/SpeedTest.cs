/*
 * Holds the data for a network speed test: SpeedTestResult is a finished run, and
 * SpeedTestProgress is a snapshot taken while a run is going. SpeedTestMath turns byte counts into
 * megabits per second, computes jitter, and grades and formats values with the invariant culture.
 * SpeedTestHistoryStore keeps the newest twenty results as one JSON array. Add reloads the array,
 * prepends, trims and rewrites it.
 */
using System.Text.Json;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Network;

public sealed record SpeedTestResult
{
    public DateTimeOffset At { get; init; } = DateTimeOffset.Now;
    public bool Succeeded { get; init; }
    public bool Cancelled { get; init; }
    /// <summary>
    /// A result built without setting Phase or Succeeded reads as a failed run.
    /// </summary>
    public string Phase { get; init; } = "Failed";
    public string Error { get; init; } = string.Empty;
    public string ServerName { get; init; } = "Automatic";
    public string ServerLocation { get; init; } = string.Empty;
    public string? PublicIp { get; init; }
    public double? DownloadMbps { get; init; }
    public double? UploadMbps { get; init; }
    public double? PingMs { get; init; }
    public double? PingMinMs { get; init; }
    public double? PingMaxMs { get; init; }
    public double? JitterMs { get; init; }
    public double? PacketLossPercent { get; init; }
    public bool PacketLossAvailable { get; init; }
    public double DurationSeconds { get; init; }
    public long BytesUsed { get; init; }
    public string AdapterName { get; init; } = "Not available";
    public string AdapterType { get; init; } = "Not available";
    public string LinkSpeed { get; init; } = "Not available";
    public string? WifiSsid { get; init; } = "Not available";
    public string WifiSignal { get; init; } = "Not available";
}

public sealed class SpeedTestProgress
{
    public string Phase { get; init; } = "Ready";
    public string Status { get; init; } = string.Empty;
    public double CurrentMbps { get; init; }
    public double AverageMbps { get; init; }
    public long Bytes { get; init; }
    public double ElapsedSeconds { get; init; }
    public int Percent { get; init; }
}

public static class SpeedTestMath
{
    /// <summary>
    /// Decimal megabits: 12,500,000 bytes over 2 s gives 100,000,000 bits / 2 / 1e6 = 50 Mbps.
    /// Non-positive bytes or seconds return 0 rather than infinity.
    /// </summary>
    public static double Mbps(long bytes, double seconds) => seconds <= 0 || bytes <= 0 ? 0 : bytes * 8.0 / seconds / 1_000_000.0;

    /// <summary>
    /// Averages the absolute gaps between neighbouring samples, so 10, 14, 12 gives (4 + 2) / 2 =
    /// 3. Fewer than two samples yields null.
    /// </summary>
    public static double? MeanSuccessiveJitter(IReadOnlyList<double> samples) =>
        samples.Count < 2
            ? null
            : Enumerable.Range(1, samples.Count - 1).Select(i => Math.Abs(samples[i] - samples[i - 1])).Average();

    /// <summary>
    /// The download and upload thresholds are inclusive, so exactly 100 Mbps is Excellent. The
    /// latency thresholds are exclusive, so exactly 30 ms is Moderate.
    /// </summary>
    public static string DownloadGrade(double? mbps) => mbps is null ? "Not available" : mbps.Value >= 100 ? "Excellent" : mbps.Value >= 25 ? "Good" : "Fair";
    public static string UploadGrade(double? mbps) => mbps is null ? "Not available" : mbps.Value >= 20 ? "Excellent" : mbps.Value >= 5 ? "Good" : "Fair";
    public static string LatencyGrade(double? ms) => ms is null ? "Not available" : ms.Value < 30 ? "Low latency" : ms.Value < 80 ? "Moderate latency" : "High latency";

    public static string FormatMbps(double? value) => value is null ? "Not available" : $"{value.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} Mbps";
    public static string FormatMs(double? value) => value is null ? "Not available" : $"{value.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} ms";
    /// <summary>
    /// Loss is shown only when it is flagged available and a value is present.
    /// </summary>
    public static string FormatLoss(bool available, double? percent) => available && percent is not null ? $"{percent.Value.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)} %" : "Not available with this test";

    /// <summary>
    /// Uses 1024-based units, so 1536 gives "1.5 KB". Sizes above that stay in MB.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " KB";
        return (bytes / 1024.0 / 1024.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB";
    }
}

public sealed class SpeedTestHistoryStore
{
    const int Keep = 20;
    static readonly JsonSerializerOptions Json = new() { WriteIndented = false };
    readonly string _path = Path.Combine(ApplicationPaths.History, "speedtest.json");

    public IReadOnlyList<SpeedTestResult> Load()
    {
        // A missing file, a JSON null, or any read or parse error all yield an empty list. A
        // corrupt file is then overwritten by the next Add.
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<List<SpeedTestResult>>(File.ReadAllText(_path), Json) ?? [] : []; }
        catch { return []; }
    }

    /// <summary>
    /// Prepends, so index 0 is the newest result. It returns the list that was saved, and write
    /// errors from Save are not caught.
    /// </summary>
    public IReadOnlyList<SpeedTestResult> Add(SpeedTestResult row)
    {
        var rows = Load().ToList();
        rows.Insert(0, row);
        if (rows.Count > Keep) rows = rows.Take(Keep).ToList();
        Save(rows);
        return rows;
    }

    public void Clear()
    {
        // Failures to delete are ignored.
        try { if (File.Exists(_path)) File.Delete(_path); } catch { }
    }

    void Save(IReadOnlyList<SpeedTestResult> rows)
    {
        // Creates the history folder first, so the write does not fail on a fresh install.
        ApplicationPaths.EnsureCreated();
        File.WriteAllText(_path, JsonSerializer.Serialize(rows, Json));
    }
}
