/*
 * Runs the modules for callers. DetectAllAsync queries each module in turn; ApplyAsync and
 * RollbackAsync run one module and always write the outcome to the history store. Exceptions other
 * than cancellation become failed results, so a single faulty module cannot stop a run. A
 * cancellation propagates to the caller, and nothing is recorded for it.
 */
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.Optimization;

/// <summary>
/// Runs the registered modules: detect, apply (apply, then verify, then history) and restore (rollback, then history).
/// </summary>
public sealed class OptimizationEngine
{
    private readonly OptimizationHistoryStore _history;

    public OptimizationEngine(IEnumerable<IOptimization> optimizations, OptimizationHistoryStore history)
    {
        // Copied into a list, so later changes to the source sequence do not change what the
        // engine runs.
        Optimizations = optimizations.ToList();
        _history = history;
    }

    public IReadOnlyList<IOptimization> Optimizations { get; }

    /// <summary>
    /// One result per module in catalog order; a module that throws reads as unsupported.
    /// </summary>
    public async Task<IReadOnlyList<OptimizationDetectionResult>> DetectAllAsync(CancellationToken cancellationToken)
    {
        var results = new List<OptimizationDetectionResult>();
        foreach (var optimization in Optimizations)
        {
            // Checked between modules, so a cancellation stops the loop before the next detect
            // instead of being recorded as an error.
            cancellationToken.ThrowIfCancellationRequested();
            try { results.Add(await optimization.DetectAsync(cancellationToken).ConfigureAwait(false)); }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A module that throws is listed as unsupported with CurrentState "(error)" and
                // the exception message.
                results.Add(new OptimizationDetectionResult { OptimizerId = optimization.Id, IsSupported = false, CurrentState = "(error)", Message = ex.Message });
            }
        }
        return results;
    }

    /// <summary>
    /// A successful apply counts only once Verify confirms it; either way the outcome goes to history.
    /// </summary>
    public async Task<OptimizationResult> ApplyAsync(IOptimization optimization, CancellationToken cancellationToken)
    {
        OptimizationResult result;
        try
        {
            result = await optimization.ApplyAsync(cancellationToken).ConfigureAwait(false);
            if (result.Succeeded)
            {
                // Verify runs only after a successful apply.
                var verification = await optimization.VerifyAsync(cancellationToken).ConfigureAwait(false);
                // A message of "X" becomes "Applied, but verification failed: X" with code
                // "verify_failed". The replacement result carries no BackupId or SupportsRestore
                // from the apply.
                if (!verification.Verified)
                    result = OptimizationResult.Fail(optimization.Id, "Applied, but verification failed: " + verification.Message, "verify_failed", verification.ActualState);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            result = OptimizationResult.Fail(optimization.Id, ex.Message);
        }
        // Recorded for success and failure alike; a cancellation skips this line because its
        // exception is not caught.
        Record(optimization, "Apply", result);
        return result;
    }

    public async Task<OptimizationResult> RollbackAsync(IOptimization optimization, CancellationToken cancellationToken)
    {
        OptimizationResult result;
        try { result = await optimization.RollbackAsync(cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException) { result = OptimizationResult.Fail(optimization.Id, ex.Message); }
        // Labelled "Restore" in history, while ApplyAsync uses "Apply".
        Record(optimization, "Restore", result);
        return result;
    }

    private void Record(IOptimization optimization, string action, OptimizationResult result) =>
        _history.Append(new OptimizationHistoryEntry
        {
            OptimizerId = optimization.Id,
            OptimizerName = optimization.Name,
            Action = action,
            BeforeState = result.BeforeState,
            AfterState = result.AfterState,
            Message = result.Message,
            Succeeded = result.Succeeded
        });
}
