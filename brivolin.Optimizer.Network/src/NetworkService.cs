/*
 * Forwards adapter listing and ping requests unchanged to NetworkDiagnostics, adding no state or
 * logic of its own.
 */
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.Network;

public sealed class NetworkService
{
    public IReadOnlyList<NetworkAdapterInfo> Adapters() => NetworkDiagnostics.Adapters();
    public Task<IReadOnlyList<PingSample>> PingAsync(string host, int count, CancellationToken ct) => NetworkDiagnostics.PingAsync(host, count, ct);
}
