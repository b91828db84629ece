/*
 * Holds a snapshot of one process's identity, resource use and status for display; properties are
 * init-only and strings default to empty.
 */
namespace brivolin.Optimizer.Windows;

/// <summary>
/// Process information for diagnostics display.
/// </summary>
public sealed class ProcessInfo
{
    public ProcessInfo() { }
    public ProcessInfo(int pid, string name) { Pid = pid; Name = name; }

    public int Pid { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public string Publisher { get; init; } = string.Empty;
    public double CpuMs { get; init; }
    public long WorkingSet { get; init; }
    public ProcessClassification Classification { get; init; }
    public string Status { get; init; } = string.Empty;
}

public enum ProcessClassification
{
    /// <summary>
    /// As the only member, this is also the default value of Classification.
    /// </summary>
    Unknown
}
