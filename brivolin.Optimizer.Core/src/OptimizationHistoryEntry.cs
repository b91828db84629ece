/*
 * One apply or restore as OptimizationEngine records it; Timestamp takes the local time when the
 * entry is created.
 */
namespace brivolin.Optimizer.Core;

public sealed class OptimizationHistoryEntry
{
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
    public string OptimizerId { get; init; } = "";
    public string OptimizerName { get; init; } = "";
    /// <summary>What was done, e.g. "Apply" or "Restore".</summary>
    public string Action { get; init; } = "";
    public string BeforeState { get; init; } = "";
    public string AfterState { get; init; } = "";
    public string Message { get; init; } = "";
    public bool Succeeded { get; init; }
}
