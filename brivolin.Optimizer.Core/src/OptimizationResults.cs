/*
 * Result shapes of a module's detect, verify and apply/rollback steps. The engine reads Succeeded,
 * Verified and the state strings, then copies states and message into history.
 */
namespace brivolin.Optimizer.Core;

public sealed class OptimizationDetectionResult
{
    public string OptimizerId { get; init; } = "";
    public bool IsSupported { get; init; }
    public bool IsApplied { get; init; }
    public bool IsRecommended { get; init; }
    public string CurrentState { get; init; } = "";
    public string RecommendedState { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed class OptimizationVerificationResult
{
    public string OptimizerId { get; init; } = "";
    public bool Verified { get; init; }
    public string ExpectedState { get; init; } = "";
    public string ActualState { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed class OptimizationResult
{
    public string OptimizerId { get; init; } = "";
    public bool Succeeded { get; init; }
    public string BeforeState { get; init; } = "";
    public string AfterState { get; init; } = "";
    public string Message { get; init; } = "";
    public Guid? BackupId { get; init; }
    public bool SupportsRestore { get; init; }
    public string? ErrorCode { get; init; }
    public string? CurrentState { get; init; }
    /// <summary>A measured effect in words, e.g. the memory a clean freed.</summary>
    public string? MeasuredGain { get; init; }

    /// <summary>
    /// Null states become empty strings; ErrorCode and CurrentState stay null on success.
    /// </summary>
    public static OptimizationResult Ok(string optimizerId, string? beforeState, string? afterState, string message,
        Guid? backupId = null, bool supportsRestore = false, string? measuredGain = null) => new()
    {
        OptimizerId = optimizerId, Succeeded = true, BeforeState = beforeState ?? "", AfterState = afterState ?? "",
        Message = message, BackupId = backupId, SupportsRestore = supportsRestore, MeasuredGain = measuredGain
    };

    /// <summary>
    /// The current state is copied into BeforeState too, so a history row built from this result
    /// shows it; AfterState stays empty, and BackupId and SupportsRestore stay unset.
    /// </summary>
    public static OptimizationResult Fail(string optimizerId, string message, string? errorCode = null, string? currentState = null) => new()
    {
        OptimizerId = optimizerId, Succeeded = false, Message = message, ErrorCode = errorCode,
        CurrentState = currentState, BeforeState = currentState ?? ""
    };
}
