/*
 * Gaming mode choices: off, manual, or automatic.
 */
using brivolin.Optimizer.Core;
using brivolin.Optimizer.Windows;

namespace brivolin.Optimizer.Optimization;

public enum GamingModeKind
{
    Disabled,
    Manual,
    Automatic
}
