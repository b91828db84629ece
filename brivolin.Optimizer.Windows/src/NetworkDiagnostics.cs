using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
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

/// <summary>The connected Wi-Fi link; every field is null when there is none.</summary>
public sealed class WifiSnapshot
{
    public string? Ssid { get; init; }
    public int? SignalPercent { get; init; }
    public double? PhyMbps { get; init; }
}

public static class NetworkDiagnostics
{
    /// <summary>One entry per network interface other than loopback and tunnels.</summary>
    public static IReadOnlyList<NetworkAdapterInfo> Adapters()
    {
        var list = new List<NetworkAdapterInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            IPInterfaceProperties? ip = null;
            int mtu = 0;
            try { ip = nic.GetIPProperties(); mtu = ip.GetIPv4Properties()?.Mtu ?? 0; } catch { }
            list.Add(new NetworkAdapterInfo
            {
                Name = nic.Name,
                Description = nic.Description,
                Type = nic.NetworkInterfaceType.ToString(),
                Status = nic.OperationalStatus.ToString(),
                Speed = SafeSpeed(nic),
                Mac = string.Join("-", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2"))),
                Mtu = mtu,
                Dns = ip?.DnsAddresses.Select(a => a.ToString()).ToArray() ?? [],
                Id = nic.Id
            });
        }
        return list;
    }

    /// <summary>
    /// One sample per attempt, failures included, so loss is failed / count. Only cancellation
    /// throws.
    /// </summary>
    public static async Task<IReadOnlyList<PingSample>> PingAsync(string host, int count, CancellationToken ct)
    {
        var samples = new List<PingSample>(count);
        using var ping = new Ping();
        for (var i = 0; i < count; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                var reply = await ping.SendPingAsync(host, TimeSpan.FromSeconds(2), null, null, ct).ConfigureAwait(false);
                samples.Add(new PingSample { Host = host, Roundtrip = reply.RoundtripTime, Success = reply.Status == IPStatus.Success, Status = reply.Status.ToString() });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                samples.Add(new PingSample { Host = host, Success = false, Status = (ex.InnerException ?? ex).Message });
            }
        }
        return samples;
    }

    /// <summary>The current Wi-Fi connection from the WLAN API (wlanapi.dll). Never throws.</summary>
    public static WifiSnapshot QueryWifi()
    {
        IntPtr client = IntPtr.Zero, list = IntPtr.Zero;
        try
        {
            if (WlanOpenHandle(2, IntPtr.Zero, out _, out client) != 0) return new WifiSnapshot();
            if (WlanEnumInterfaces(client, IntPtr.Zero, out list) != 0) return new WifiSnapshot();
            var count = Marshal.ReadInt32(list);
            for (var i = 0; i < count; i++)
            {
                // WLAN_INTERFACE_INFO: GUID (16), description (512), state (4), after an 8-byte header.
                var item = list + 8 + i * 532;
                if (Marshal.ReadInt32(item + 528) != 1) continue; // wlan_interface_state_connected
                var guid = Marshal.PtrToStructure<Guid>(item);
                if (WlanQueryInterface(client, ref guid, 7, IntPtr.Zero, out _, out var attrs, out _) != 0) continue; // current_connection
                try
                {
                    // WLAN_CONNECTION_ATTRIBUTES: association attributes start at 520.
                    var ssidLength = Math.Clamp(Marshal.ReadInt32(attrs + 520), 0, 32);
                    var ssid = new byte[ssidLength];
                    Marshal.Copy(attrs + 524, ssid, 0, ssidLength);
                    return new WifiSnapshot
                    {
                        Ssid = System.Text.Encoding.UTF8.GetString(ssid),
                        SignalPercent = Marshal.ReadInt32(attrs + 576),
                        PhyMbps = Marshal.ReadInt32(attrs + 580) / 1000.0
                    };
                }
                finally { WlanFreeMemory(attrs); }
            }
            return new WifiSnapshot();
        }
        catch { return new WifiSnapshot(); }
        finally
        {
            try
            {
                if (list != IntPtr.Zero) WlanFreeMemory(list);
                if (client != IntPtr.Zero) WlanCloseHandle(client, IntPtr.Zero);
            }
            catch { }
        }
    }

    private static long SafeSpeed(NetworkInterface nic)
    {
        try { return nic.Speed; } catch { return 0; }
    }

    [DllImport("wlanapi.dll")]
    private static extern int WlanOpenHandle(uint clientVersion, IntPtr reserved, out uint negotiatedVersion, out IntPtr client);

    [DllImport("wlanapi.dll")]
    private static extern int WlanCloseHandle(IntPtr client, IntPtr reserved);

    [DllImport("wlanapi.dll")]
    private static extern int WlanEnumInterfaces(IntPtr client, IntPtr reserved, out IntPtr list);

    [DllImport("wlanapi.dll")]
    private static extern int WlanQueryInterface(IntPtr client, ref Guid interfaceGuid, int opCode, IntPtr reserved, out int dataSize, out IntPtr data, out int valueType);

    [DllImport("wlanapi.dll")]
    private static extern void WlanFreeMemory(IntPtr memory);
}
