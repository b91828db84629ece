/*
 * Declares the contract for one system optimization: descriptive metadata, a risk level,
 * requirement and status flags, the profile kinds it belongs to, and four asynchronous operations
 * that each take a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace brivolin.Optimizer.Core;

public interface IOptimization
{
    string Id { get; }
    string Name { get; }
    string Category { get; }
    string Description { get; }
    RiskLevel RiskLevel { get; }
    bool RequiresAdministrator { get; }
    bool RequiresRestart { get; }
    bool IsExperimental { get; }
    bool IsPremium { get; }
    IReadOnlyList<OptimizationProfileKind> Profiles { get; }
    /// <summary>
    /// Detection and verification each return their own result type, while apply and rollback both
    /// return OptimizationResult.
    /// </summary>
    Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken);
    Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken);
    Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken);
    Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken);
}
