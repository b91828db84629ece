namespace brivolin.Optimizer.Core;

/// <summary>
/// One saved prior state that a tweak can be restored from; kept in the backup index.
/// </summary>
public sealed class BackupRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Type { get; init; } = "";
    public string Description { get; init; } = "";
    public string? RelatedOptimizerId { get; init; }
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.Now;
    public string PayloadPath { get; init; } = "";
    public string PayloadJson { get; init; } = "";
    public bool Restored { get; set; }
    public DateTimeOffset? RestoredAt { get; set; }
}
