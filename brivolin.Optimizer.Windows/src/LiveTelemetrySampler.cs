using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json;
using System.Management;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// Light periodic sampling: CPU via GetSystemTimes, GPU/VRAM via NVIDIA SMI when present.
/// Non-blocking where possible; never throws upward on hardware errors.
/// </summary>
public sealed class LiveTelemetrySampler
{
    private long _prevIdle;
    private long _prevKernel;
    private long _prevUser;
    private bool _cpuPrimed;
    private string? _cpuName;
    private string? _cpuCores;
    private string? _gpuName;
    private uint _cachedClockMhz;
    private DateTimeOffset _lastWmiClock = DateTimeOffset.MinValue;
    private NvidiaSample? _nvidia;
    private DateTimeOffset _lastNvidia = DateTimeOffset.MinValue;

    private string _cachedAdapterRam = "Unavailable";
    private DateTimeOffset _lastAdapterRam = DateTimeOffset.MinValue;

    private string _cachedAcpiTemp = "Unable to read CPU temperature";
    private DateTimeOffset _lastAcpiTemp = DateTimeOffset.MinValue;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out FILETIME idle, out FILETIME kernel, out FILETIME user);

    /// <summary>
    /// Each reader catches its own failures and falls back to text such as "Unavailable", so a
    /// sample is always returned even when hardware queries fail.
    /// </summary>
    public LiveTelemetry Sample()
    {
        SampleCpu(out var cpuOk, out var cpuPct, out var cpuClock, out var cpuTemp);
        SampleRam(out var ramOk, out var ramPct, out var ramUsed, out var ramTotal, out var ramFree, out var ramErr);
        SampleGpu(out var gpuOk, out var gpuPct, out var gpuTemp, out var gpuVram, out var gpuClock, out var gpuErr);
        SampleNet(out var netUp, out var netType, out var netStatus);

        return new LiveTelemetry
        {
            CpuName = _cpuName ??= QueryWmi("Win32_Processor", "Name"),
            CpuUsageAvailable = cpuOk,
            CpuPercent = cpuPct,
            CpuPercentText = cpuOk ? $"{cpuPct:0}%" : "Unavailable",
            CpuClockText = cpuClock,
            CpuCoresText = _cpuCores ??= QueryCores(),
            CpuTempText = cpuTemp,
            CpuDetail = $"{_cpuName}\n{_cpuCores}\nClock: {cpuClock}\nTemp: {cpuTemp}",
            GpuName = _gpuName ??= QueryWmi("Win32_VideoController", "Name"),
            GpuUsageAvailable = gpuOk,
            GpuPercent = gpuPct,
            GpuPercentText = gpuOk ? $"{gpuPct:0}%" : "Unavailable",
            GpuTempText = gpuTemp,
            VramText = gpuVram,
            GpuClockText = gpuClock,
            GpuDetail = $"{_gpuName}\nUtilization: {(gpuOk ? $"{gpuPct:0}%" : "Unavailable")}\nVRAM: {gpuVram}\nTemp: {gpuTemp}\nClock: {gpuClock}",
            GpuError = gpuErr,
            RamAvailable = ramOk,
            RamPercent = ramPct,
            RamUsedText = ramOk ? HardwareDetector.FormatBytes(ramUsed) : "Unavailable",
            RamTotalText = ramOk ? HardwareDetector.FormatBytes(ramTotal) : "Unavailable",
            RamFreeText = ramOk ? HardwareDetector.FormatBytes(ramFree) : "Unavailable",
            RamLine = ramOk ? $"{HardwareDetector.FormatBytes(ramUsed)} / {HardwareDetector.FormatBytes(ramTotal)}" : "Unavailable",
            RamError = ramErr,
            NetworkUp = netUp,
            NetworkType = netType,
            NetworkStatus = netStatus,
            ConnectionLine = netUp ? $"{netType} · {netStatus}" : "No connection"
        };
    }

    /// <summary>
    /// Usage is the change in busy time between two calls, so the first call only stores the
    /// counters and reports ok = false.
    /// </summary>
    private void SampleCpu(out bool ok, out double pct, out string clock, out string temp)
    {
        ok = false;
        pct = 0;
        clock = "Unavailable";
        temp = "Unable to read CPU temperature";
        try
        {
            if (GetSystemTimes(out var idle, out var kernel, out var user))
            {
                var i = FileTime(idle);
                var k = FileTime(kernel);
                var u = FileTime(user);
                if (_cpuPrimed)
                {
                    var dIdle = i - _prevIdle;
                    // Kernel time from GetSystemTimes includes idle time, so kernel + user is the
                    // whole elapsed CPU time and idle is subtracted from it.
                    var dTotal = (k - _prevKernel) + (u - _prevUser);
                    // A zero delta, such as two calls within one timer tick, would divide by zero,
                    // so that sample stays unavailable.
                    if (dTotal > 0)
                    {
                        // Example: 400 idle ticks out of 1000 total gives 100 - 40 = 60%. The
                        // clamp keeps counter jitter inside 0-100.
                        pct = Math.Clamp(100.0 - (100.0 * dIdle / dTotal), 0, 100);
                        ok = true;
                    }
                }
                // The counters are stored even when the delta is unusable, so the next call
                // measures from this point.
                _prevIdle = i;
                _prevKernel = k;
                _prevUser = u;
                _cpuPrimed = true;
            }

            // Clock changes slowly — cache ~8s to avoid repeated WMI queries.
            if ((DateTimeOffset.UtcNow - _lastWmiClock).TotalSeconds > 8)
            {
                _cachedClockMhz = QueryUInt("Win32_Processor", "CurrentClockSpeed");
                _lastWmiClock = DateTimeOffset.UtcNow;
            }

            // A clock of 0 means the WMI query failed or returned nothing, so the text stays
            // "Unavailable".
            if (_cachedClockMhz > 0)
                clock = $"{_cachedClockMhz / 1000.0:0.00} GHz";

            temp = ReadAcpiTemp();
        }
        catch
        {
            ok = false;
        }
    }

    private static void SampleRam(out bool ok, out double pct, out long used, out long total, out long free, out string err)
    {
        ok = false;
        pct = 0;
        used = total = free = 0;
        err = string.Empty;
        try
        {
            // A failed read and a snapshot marked not Ok are both reported the same way, with
            // every value left at zero.
            if (!RamCacheService.TryRead(out var snap) || !snap.Ok)
            {
                err = "Unable to read memory status.";
                return;
            }
            total = snap.TotalBytes;
            free = snap.AvailableBytes;
            used = snap.UsedBytes;
            pct = snap.LoadPercent;
            ok = true;
        }
        catch (Exception ex)
        {
            err = ex.Message;
        }
    }

    private void SampleGpu(out bool usageOk, out double pct, out string temp, out string vram, out string clock, out string err)
    {
        usageOk = false;
        pct = 0;
        temp = "Unable to read GPU temperature";
        clock = "Unavailable";
        err = string.Empty;

        // VRAM from WMI (static-ish, but cheap). Cached separately below.
        vram = QueryAdapterRam();

        // nvidia-smi starts a separate process and can wait up to 900 ms, so it runs at most every
        // 8 s. A null result is cached for those 8 s too.
        if ((DateTimeOffset.UtcNow - _lastNvidia).TotalSeconds >= 8)
        {
            _nvidia = TryNvidiaSmi();
            _lastNvidia = DateTimeOffset.UtcNow;
        }

        if (_nvidia != null)
        {
            if (_nvidia.Util.HasValue)
            {
                usageOk = true;
                pct = _nvidia.Util.Value;
            }
            if (_nvidia.Temp.HasValue) temp = $"{_nvidia.Temp.Value:0}°C";
            if (_nvidia.MemUsedMb.HasValue && _nvidia.MemTotalMb.HasValue)
                vram = $"{_nvidia.MemUsedMb.Value / 1024.0:0.0} / {_nvidia.MemTotalMb.Value / 1024.0:0.0} GB";
            if (_nvidia.Clock.HasValue) clock = $"{_nvidia.Clock.Value} MHz";
            // With nvidia-smi data present, err stays empty even if some fields failed to parse.
            return;
        }

        // Without vendor data the usage stays at 0 and unavailable rather than being estimated.
        // VRAM keeps the WMI value.
        err = "GPU utilization requires a vendor tool (NVIDIA nvidia-smi). Values are not estimated.";
    }

    private static void SampleNet(out bool up, out string type, out string status)
    {
        up = NetworkInterface.GetIsNetworkAvailable();
        type = "Unavailable";
        status = up ? "Up" : "No connection";
        try
        {
            var active = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up
                                     && n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211);
            if (active is null) return;
            type = active.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wi-Fi" : "Ethernet";
            status = active.OperationalStatus.ToString();
            up = active.OperationalStatus == OperationalStatus.Up;
        }
        catch
        {
            // keep defaults
        }
    }

    /// <summary>
    /// Returns null on launch failure, timeout, non-zero exit, empty output, an error banner, or
    /// fewer than four fields. Only the first GPU line is read.
    /// </summary>
    private static NvidiaSample? TryNvidiaSmi()
    {
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--query-gpu=utilization.gpu,temperature.gpu,memory.used,memory.total,clocks.gr --format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var p = Process.Start(psi);
            if (p is null) return null;
            // The process is killed on timeout so a hung tool does not outlive the sample.
            if (!p.WaitForExit(900))
            {
                try { p.Kill(entireProcessTree: true); } catch { }
                return null;
            }
            var line = p.StandardOutput.ReadToEnd().Trim().Split('\n')[0];
            // An output line containing "NVIDIA-SMI" is a driver or tool error message, not CSV
            // data.
            if (p.ExitCode != 0 || string.IsNullOrWhiteSpace(line) || line.Contains("NVIDIA-SMI", StringComparison.OrdinalIgnoreCase))
                return null;
            var parts = line.Split(',').Select(s => s.Trim()).ToArray();
            if (parts.Length < 4) return null;
            var s = new NvidiaSample();
            // Each field parses on its own, so a "[N/A]" value leaves just that field null.
            if (double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var u)) s.Util = u;
            if (double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var t)) s.Temp = t;
            if (double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var mu)) s.MemUsedMb = mu;
            if (double.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var tm)) s.MemTotalMb = tm;
            // The graphics clock is optional. Four fields are enough for usage, temperature and
            // memory.
            if (parts.Length > 4 && double.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var clk)) s.Clock = clk;
            return s;
        }
        catch
        {
            return null;
        }
    }

    private sealed class NvidiaSample
    {
        public double? Util;
        public double? Temp;
        public double? MemUsedMb;
        public double? MemTotalMb;
        public double? Clock;
    }

    private string QueryAdapterRam()
    {
        // Both a hit and a miss update the timestamp, so WMI is asked at most once every 30 s.
        // After a miss, the last good value, or "Unavailable", is returned.
        if (DateTimeOffset.UtcNow - _lastAdapterRam < TimeSpan.FromSeconds(30))
            return _cachedAdapterRam;

        try
        {
            using var s = new ManagementObjectSearcher("SELECT AdapterRAM FROM Win32_VideoController");
            s.Options.Timeout = TimeSpan.FromSeconds(1);
            s.Options.ReturnImmediately = true;
            foreach (ManagementObject o in s.Get())
            {
                // Adapters reporting zero or null AdapterRAM are skipped, and the first positive
                // one is used.
                if (o["AdapterRAM"] != null && Convert.ToInt64(o["AdapterRAM"]) > 0)
                {
                    _cachedAdapterRam = HardwareDetector.FormatBytes(Convert.ToInt64(o["AdapterRAM"])) + " (WMI)";
                    _lastAdapterRam = DateTimeOffset.UtcNow;
                    return _cachedAdapterRam;
                }
            }
        }
        catch { }

        _lastAdapterRam = DateTimeOffset.UtcNow;
        return _cachedAdapterRam;
    }

    private string ReadAcpiTemp()
    {
        // Cached for 20 s either way. On failure the message or the last good reading is reused.
        if (DateTimeOffset.UtcNow - _lastAcpiTemp < TimeSpan.FromSeconds(20))
            return _cachedAcpiTemp;

        try
        {
            using var s = new ManagementObjectSearcher(@"root\wmi", "SELECT CurrentTemperature FROM MSAcpi_ThermalZoneTemperature");
            s.Options.Timeout = TimeSpan.FromSeconds(1);
            s.Options.ReturnImmediately = true;
            foreach (ManagementObject o in s.Get())
            {
                // The ACPI value is in tenths of a kelvin. For example, 3082 becomes 308.2 K,
                // which is 35°C.
                var kelvin = Convert.ToDouble(o["CurrentTemperature"]) / 10.0;
                var c = kelvin - 273.15;
                // Readings outside 0-125°C are treated as invalid, and the next thermal zone is
                // tried.
                if (c > 0 && c < 125)
                {
                    _cachedAcpiTemp = $"{c:0}°C";
                    _lastAcpiTemp = DateTimeOffset.UtcNow;
                    return _cachedAcpiTemp;
                }
            }
        }
        catch { }

        _lastAcpiTemp = DateTimeOffset.UtcNow;
        return _cachedAcpiTemp;
    }

    private static string QueryCores()
    {
        var cores = QueryUInt("Win32_Processor", "NumberOfCores");
        var threads = QueryUInt("Win32_Processor", "NumberOfLogicalProcessors");
        // Only when both counts are zero is the result "Unavailable". One missing count is shown
        // as 0.
        return (cores == 0 && threads == 0) ? "Unavailable" : $"{cores} cores / {threads} threads";
    }

    private static string QueryWmi(string cls, string prop)
    {
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            s.Options.Timeout = TimeSpan.FromSeconds(1);
            s.Options.ReturnImmediately = true;
            foreach (ManagementObject o in s.Get())
            {
                var val = o[prop]?.ToString();
                if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
            }
        }
        catch { }
        return "Unavailable";
    }

    private static uint QueryUInt(string cls, string prop)
    {
        try
        {
            using var s = new ManagementObjectSearcher($"SELECT {prop} FROM {cls}");
            s.Options.Timeout = TimeSpan.FromSeconds(1);
            s.Options.ReturnImmediately = true;
            foreach (ManagementObject o in s.Get())
            {
                if (o[prop] != null)
                    return Convert.ToUInt32(o[prop]);
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Joins the two 32-bit halves into 100 ns ticks. The low half is cast to uint so its top bit
    /// does not sign-extend.
    /// </summary>
    private static long FileTime(FILETIME ft)
        => ((long)ft.dwHighDateTime << 32) | (uint)ft.dwLowDateTime;
}
