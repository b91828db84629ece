/*
 * Lays out the visible children of a panel either as one column or as a primary pane beside a
 * sidebar, with any further children stacked full width underneath. Measure and arrange both
 * resolve a usable width, collect the non-collapsed children, then branch on their count and on
 * LayoutBreakpoints.StackSplit, so the two passes pick the same layout when they see the same
 * width. Arrange reuses the desired sizes that measure produced, including the sidebar width
 * clamped from the second child's desired width, so it depends on a measure pass having run first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using brivolin.Optimizer.Core;

namespace brivolin.Optimizer;

public sealed class AdaptiveSplit : Panel
{
    public static readonly DependencyProperty GapProperty = DependencyProperty.Register(
        nameof(Gap), typeof(double), typeof(AdaptiveSplit),
        new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty MinPrimaryWidthProperty = DependencyProperty.Register(
        nameof(MinPrimaryWidth), typeof(double), typeof(AdaptiveSplit),
        new FrameworkPropertyMetadata(360.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty MinSidebarWidthProperty = DependencyProperty.Register(
        nameof(MinSidebarWidth), typeof(double), typeof(AdaptiveSplit),
        new FrameworkPropertyMetadata(260.0, FrameworkPropertyMetadataOptions.AffectsMeasure));
    public static readonly DependencyProperty SidebarMaxWidthProperty = DependencyProperty.Register(
        nameof(SidebarMaxWidth), typeof(double), typeof(AdaptiveSplit),
        new FrameworkPropertyMetadata(360.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Last finite, positive width seen by either pass; it stands in when the panel is offered an
    /// infinite or NaN width.
    /// </summary>
    private double _lastWidth;

    public double Gap { get => (double)GetValue(GapProperty); set => SetValue(GapProperty, value); }
    public double MinPrimaryWidth { get => (double)GetValue(MinPrimaryWidthProperty); set => SetValue(MinPrimaryWidthProperty, value); }
    public double MinSidebarWidth { get => (double)GetValue(MinSidebarWidthProperty); set => SetValue(MinSidebarWidthProperty, value); }
    public double SidebarMaxWidth { get => (double)GetValue(SidebarMaxWidthProperty); set => SetValue(SidebarMaxWidthProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = ResolveWidth(availableSize.Width);
        var active = Panes();
        if (active.Count == 0)
        {
            return new Size(0, 0);
        }

        if (active.Count == 1)
        {
            // A lone pane gets the whole resolved width, and the panel reports that width rather
            // than the pane's own desired width.
            active[0].Measure(new Size(width, availableSize.Height));
            return new Size(width, active[0].DesiredSize.Height);
        }

        if (LayoutBreakpoints.StackSplit(width, MinPrimaryWidth, MinSidebarWidth, Gap))
        {
            var stackHeight = 0.0;
            foreach (var pane in active)
            {
                // Too narrow for two columns, so every pane gets the full width with unbounded
                // height and panes are stacked.
                pane.Measure(new Size(width, double.PositiveInfinity));
                stackHeight += pane.DesiredSize.Height + Gap;
            }

            // A gap is added after each pane and the trailing one removed: panes of 200 and 150
            // with Gap 12 give 200 + 12 + 150 + 12 - 12 = 362.
            return new Size(width, Math.Max(0, stackHeight - Gap));
        }

        // This first estimate reads the second pane's desired width from the previous pass, or 0
        // before any pass, which the bounds lift to MinSidebarWidth.
        var sidebar = Math.Min(SidebarMaxWidth, Math.Max(MinSidebarWidth, active[1].DesiredSize.Width));
        var primary = Math.Max(0, width - Gap - sidebar);
        active[0].Measure(new Size(primary, availableSize.Height));
        active[1].Measure(new Size(sidebar, availableSize.Height));
        // The sidebar's fresh desired width is clamped again and the primary pane remeasured to
        // fit; with width 1000, Gap 12 and a 300 wide sidebar, the primary gets 1000 - 12 - 300 =
        // 688.
        sidebar = Math.Clamp(active[1].DesiredSize.Width, MinSidebarWidth, SidebarMaxWidth);
        primary = Math.Max(0, width - Gap - sidebar);
        active[0].Measure(new Size(primary, availableSize.Height));

        // The band is as tall as its taller pane, and panes past the second each add a gap plus
        // their height below it.
        var height = Math.Max(active[0].DesiredSize.Height, active[1].DesiredSize.Height);
        for (var i = 2; i < active.Count; i++)
        {
            active[i].Measure(new Size(width, double.PositiveInfinity));
            height += Gap + active[i].DesiredSize.Height;
        }

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var width = ResolveWidth(finalSize.Width);
        var active = Panes();
        if (active.Count == 0)
        {
            return finalSize;
        }

        if (active.Count == 1)
        {
            // A lone pane fills at least the final height, so it stretches when the panel is given
            // more room.
            active[0].Arrange(new Rect(0, 0, width, Math.Max(active[0].DesiredSize.Height, finalSize.Height)));
            return finalSize;
        }

        if (LayoutBreakpoints.StackSplit(width, MinPrimaryWidth, MinSidebarWidth, Gap))
        {
            var stackOffset = 0.0;
            foreach (var pane in active)
            {
                var stackHeight = pane.DesiredSize.Height;
                pane.Arrange(new Rect(0, stackOffset, width, stackHeight));
                stackOffset += stackHeight + Gap;
            }

            // The stacked branch reports the stacked extent instead of the final size.
            return new Size(width, Math.Max(0, stackOffset - Gap));
        }

        // Same clamp as the last step of measure, so the primary pane is arranged at the width it
        // was measured against.
        var sidebar = Math.Clamp(active[1].DesiredSize.Width, MinSidebarWidth, SidebarMaxWidth);
        var primary = Math.Max(0, width - Gap - sidebar);
        var bandHeight = Math.Max(active[0].DesiredSize.Height, active[1].DesiredSize.Height);
        var rest = 0.0;
        for (var i = 2; i < active.Count; i++)
        {
            rest += Gap + active[i].DesiredSize.Height;
        }

        // With a finite final height, the side by side band stretches to fill what the children
        // past the second leave, so they are placed below it inside the panel.
        if (!double.IsInfinity(finalSize.Height) && finalSize.Height - rest > bandHeight)
        {
            // For example, a final height of 800 with one trailing pane of 100 leaves 800 - 112 =
            // 688 for the band.
            bandHeight = finalSize.Height - rest;
        }

        active[0].Arrange(new Rect(0, 0, primary, bandHeight));
        active[1].Arrange(new Rect(primary + Gap, 0, sidebar, bandHeight));

        var offset = bandHeight + Gap;
        for (var i = 2; i < active.Count; i++)
        {
            active[i].Arrange(new Rect(0, offset, width, active[i].DesiredSize.Height));
            offset += active[i].DesiredSize.Height + Gap;
        }

        return finalSize;
    }

    private double ResolveWidth(double candidate)
    {
        // NaN, infinite, zero or negative candidates keep the cached width; with nothing cached
        // yet, MinPrimaryWidth gives the layout a width to split.
        if (!double.IsNaN(candidate) && !double.IsInfinity(candidate) && candidate > 0)
        {
            _lastWidth = candidate;
        }
        else if (_lastWidth <= 0)
        {
            _lastWidth = MinPrimaryWidth;
        }

        return _lastWidth;
    }

    private List<UIElement> Panes()
    {
        var result = new List<UIElement>(InternalChildren.Count);
        foreach (UIElement child in InternalChildren)
        {
            // Collapsed children take no space and are skipped; hidden ones still count and keep
            // their slot.
            if (child is not null && child.Visibility != Visibility.Collapsed)
            {
                result.Add(child);
            }
        }

        return result;
    }
}
