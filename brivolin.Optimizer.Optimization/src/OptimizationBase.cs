/*
 * Base class for modules. It keeps the descriptive properties that the catalog and the UI read,
 * and it leaves the four steps abstract for OptimizationEngine to call: detect, apply, verify and
 * rollback. Detected builds a detection result already stamped with this module's Id.
 */
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Optimization;

/// <summary>
/// Holds the descriptive part of an IOptimization; subclasses supply the four steps. Whether a
/// change can be restored is reported per result (OptimizationResult.SupportsRestore).
/// </summary>
public abstract class OptimizationBase : IOptimization
{
    protected OptimizationBase(string id, string name, string category, string description, RiskLevel risk,
        bool requiresAdmin = false, bool requiresRestart = false, bool experimental = false,
        bool supportsRestore = false, bool premium = false, IEnumerable<OptimizationProfileKind>? profiles = null)
    {
        Id = id;
        Name = name;
        Category = category;
        Description = description;
        RiskLevel = risk;
        RequiresAdministrator = requiresAdmin;
        RequiresRestart = requiresRestart;
        IsExperimental = experimental;
        IsPremium = premium;
        // The profiles are copied into an array, so later changes to the caller's sequence do not
        // show here; null gives an empty list.
        Profiles = profiles?.ToArray() ?? [];
    }

    public string Id { get; }
    public string Name { get; }
    public string Category { get; }
    public string Description { get; }
    public RiskLevel RiskLevel { get; }
    public bool RequiresAdministrator { get; }
    public bool RequiresRestart { get; }
    public bool IsExperimental { get; }
    public bool IsPremium { get; }
    public IReadOnlyList<OptimizationProfileKind> Profiles { get; }

    public abstract Task<OptimizationDetectionResult> DetectAsync(CancellationToken cancellationToken);
    public abstract Task<OptimizationResult> ApplyAsync(CancellationToken cancellationToken);
    public abstract Task<OptimizationVerificationResult> VerifyAsync(CancellationToken cancellationToken);
    public abstract Task<OptimizationResult> RollbackAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Subclasses pass only the states and message; OptimizerId comes from Id, so it always matches
    /// the module.
    /// </summary>
    protected OptimizationDetectionResult Detected(bool isSupported, bool isApplied, bool isRecommended, string currentState, string recommendedState, string message) => new()
    {
        OptimizerId = Id,
        IsSupported = isSupported,
        IsApplied = isApplied,
        IsRecommended = isRecommended,
        CurrentState = currentState,
        RecommendedState = recommendedState,
        Message = message
    };
}
