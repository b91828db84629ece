/*
 * Hands hardware snapshot requests, sync or async, to the static detector, and live telemetry
 * requests to one sampler held per service.
 */
using System.Threading;
using System.Threading.Tasks;
using brivolin.Optimizer.Windows;
namespace brivolin.Optimizer.Hardware;
public sealed class HardwareService
{
    /// <summary>
    /// Created once per service, so every SampleLive call on this instance reaches the same
    /// sampler.
    /// </summary>
    private readonly LiveTelemetrySampler _live = new();
    public HardwareSnapshot Snapshot()                        => HardwareDetector.Detect();
    public Task<HardwareSnapshot> SnapshotAsync(CancellationToken cancellationToken = default) => HardwareDetector.DetectAsync(cancellationToken);
    public LiveTelemetry SampleLive()                         => _live.Sample();
}
