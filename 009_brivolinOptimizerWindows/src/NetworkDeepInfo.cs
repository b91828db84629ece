using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace brivolin.Optimizer.Windows;

/// <summary>
/// A snapshot of one network adapter. Fields that are not set keep empty defaults rather than null.
/// </summary>
public sealed class NetworkAdapterInfo
{
    public string Name { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public long Speed { get; init; }
    public string Mac { get; init; } = string.Empty;
    public int Mtu { get; init; }
    public string[] Dns { get; init; } = Array.Empty<string>();
    public string Id { get; init; } = string.Empty;
}

/// <summary>
/// The result of one ping. Roundtrip only has meaning when Success is true.
/// </summary>
public sealed class PingSample
{
    public string Host { get; init; } = string.Empty;
    public long Roundtrip { get; init; }
    public bool Success { get; init; }
    public string Status { get; init; } = string.Empty;
}
