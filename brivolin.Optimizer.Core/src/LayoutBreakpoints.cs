namespace brivolin.Optimizer.Core;

public static class LayoutBreakpoints
{
    /// <summary>True when a primary pane and a sidebar no longer fit side by side.</summary>
    public static bool StackSplit(double width, double minPrimary, double minSidebar, double gap)
        => width < minPrimary + gap + minSidebar;
}
