/*
 * Grades risk from Info to High, with underlying values zero through three.
 */
namespace brivolin.Optimizer.Core;

public enum RiskLevel
{
    Info,
    Low,
    Moderate,
    High
}
