using brivolin.Optimizer.Core;

namespace brivolin.Optimizer.Optimization;

/// <summary>
/// Profile names as the UI holds them (strings that parse to OptimizationProfileKind).
/// </summary>
public static class OptimizationProfiles
{
    public const string Balanced = nameof(OptimizationProfileKind.Balanced);
}
