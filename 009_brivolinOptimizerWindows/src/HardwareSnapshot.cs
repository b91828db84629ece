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
