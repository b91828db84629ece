/*
 * Lists the profile kinds that an optimization can name in its Profiles list.
 */
namespace brivolin.Optimizer.Core;

public enum OptimizationProfileKind
{
    Safe,
    Balanced,
    Competitive,
    MaximumPerformance,
    Custom,
    Advanced,
    Restore
}
