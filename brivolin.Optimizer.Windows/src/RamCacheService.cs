using System.Diagnostics;
using System.Runtime.InteropServices;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// Physical memory status from GlobalMemoryStatusEx. Values are meaningful only when Ok is true.
/// </summary>
public sealed class MemorySnapshot
{
    public bool Ok { get; init; }
    public long TotalBytes { get; init; }
    public long AvailableBytes { get; init; }
    public long UsedBytes { get; init; }
    public double LoadPercent { get; init; }
    public string UsedText => Ok ? HardwareDetector.FormatBytes(UsedBytes) : "Unavailable";
    public string AvailableText => Ok ? HardwareDetector.FormatBytes(AvailableBytes) : "Unavailable";
    public string PercentText => Ok ? $"{LoadPercent:0}%" : "Unavailable";
}

public sealed class RamCleanResult
{
    public bool Succeeded { get; init; }
    public string Message { get; init; } = "";
    public string? ErrorCode { get; init; }
    public MemorySnapshot Before { get; init; } = new();
    public MemorySnapshot After { get; init; } = new();
    /// <summary>Memory that became available, in words; null when none was measured.</summary>
    public string? MeasuredGain { get; init; }
    public string Summary { get; init; } = "";
}

/// <summary>
/// Clean RAM Cache: flushes the system file cache with SetSystemFileCacheSize when
/// SeIncreaseQuotaPrivilege can be enabled; otherwise releases working-set pages with
/// EmptyWorkingSet. No application is closed.
/// </summary>
public sealed class RamCacheService
{
    public static TimeSpan AutoInterval { get; } = TimeSpan.FromMinutes(30);

    private readonly object _gate = new();
    public RamCleanResult? LastResult { get; private set; }

    public MemorySnapshot Read() => TryRead(out var snapshot) ? snapshot : new MemorySnapshot();

    public static bool TryRead(out MemorySnapshot snapshot)
    {
        snapshot = new MemorySnapshot();
        try
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            if (!GlobalMemoryStatusEx(ref status) || status.ullTotalPhys == 0) return false;
            var total = (long)status.ullTotalPhys;
            var available = (long)status.ullAvailPhys;
            snapshot = new MemorySnapshot
            {
                Ok = true,
                TotalBytes = total,
                AvailableBytes = available,
                UsedBytes = total - available,
                LoadPercent = 100.0 * (total - available) / total
            };
            return true;
        }
        catch { return false; }
    }

    public RamCleanResult Clean(CancellationToken ct, IProgress<int>? progress = null)
    {
        lock (_gate)
        {
            var before = Read();
            if (!before.Ok)
                return LastResult = new RamCleanResult { Message = "Physical memory status could not be read.", ErrorCode = "memory_unreadable", Before = before, After = before, Summary = "RAM cleanup could not be completed." };
            progress?.Report(10);

            string method;
            if (FlushFileCache())
            {
                method = "System file cache flushed";
                progress?.Report(90);
            }
            else
            {
                var trimmed = TrimWorkingSets(ct, progress);
                if (trimmed == 0)
                {
                    var failed = Read();
                    return LastResult = new RamCleanResult { Message = "Windows refused both the file-cache flush and the working-set trim.", ErrorCode = "access_denied", Before = before, After = failed.Ok ? failed : before, Summary = "RAM cleanup could not be completed." };
                }
                method = $"Working sets of {trimmed} processes trimmed";
            }

            var after = Read();
            progress?.Report(100);
            var gain = after.Ok ? after.AvailableBytes - before.AvailableBytes : 0;
            var gainText = gain > 0 ? $"{HardwareDetector.FormatBytes(gain)} freed" : null;
            return LastResult = new RamCleanResult
            {
                Succeeded = true,
                Message = $"{method}. Available: {before.AvailableText} → {after.AvailableText}.",
                Before = before,
                After = after.Ok ? after : before,
                MeasuredGain = gainText,
                Summary = gainText is null ? $"RAM cleaned · {after.AvailableText} available" : $"RAM cleaned · {gainText} · {after.AvailableText} available"
            };
        }
    }

    private static bool FlushFileCache()
    {
        try
        {
            if (!EnablePrivilege("SeIncreaseQuotaPrivilege")) return false;
            // (SIZE_T)-1 for both limits asks the memory manager to empty the file cache.
            return SetSystemFileCacheSize(new IntPtr(-1), new IntPtr(-1), 0);
        }
        catch { return false; }
    }

    private static int TrimWorkingSets(CancellationToken ct, IProgress<int>? progress)
    {
        var processes = Process.GetProcesses();
        var trimmed = 0;
        for (var i = 0; i < processes.Length; i++)
        {
            using var p = processes[i];
            if (ct.IsCancellationRequested) continue;
            try { if (EmptyWorkingSet(p.Handle)) trimmed++; } catch { }
            progress?.Report(10 + 80 * (i + 1) / processes.Length);
        }
        ct.ThrowIfCancellationRequested();
        return trimmed;
    }

    private static bool EnablePrivilege(string name)
    {
        if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token)) return false;
        try
        {
            if (!LookupPrivilegeValue(null, name, out var luid)) return false;
            var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
            // AdjustTokenPrivileges succeeds even when the privilege is not held; the last error
            // (ERROR_NOT_ALL_ASSIGNED) tells the difference.
            return AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastWin32Error() == 0;
        }
        finally { CloseHandle(token); }
    }

    private const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8, SE_PRIVILEGE_ENABLED = 0x2;

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TOKEN_PRIVILEGES
    {
        public uint PrivilegeCount;
        public long Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetSystemFileCacheSize(IntPtr minimumFileCacheSize, IntPtr maximumFileCacheSize, uint flags);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(IntPtr process);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, uint length, IntPtr previous, IntPtr returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
