/*
 * Draws a small WPF line chart of a numeric sequence. Each render collects the numbers from
 * Values, scales them into the element's size, fills a fading area under the line, strokes the
 * line and puts a dot on the last point. Both properties redraw the element when they are set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace brivolin.Optimizer;

public sealed class Sparkline : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty =
        DependencyProperty.Register(nameof(Values), typeof(IEnumerable), typeof(Sparkline),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(Sparkline),
            new FrameworkPropertyMetadata(
                new SolidColorBrush(Color.FromRgb(124, 140, 255)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public IEnumerable? Values
    {
        get => (IEnumerable?)GetValue(ValuesProperty);
        set => SetValue(ValuesProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var points = new List<double>();
        if (Values != null)
        {
            foreach (var v in Values)
            {
                // Only boxed double and int items are kept; any other item type is skipped without
                // error.
                if (v is double d)
                {
                    points.Add(d);
                }
                else if (v is int i)
                {
                    points.Add(i);
                }
            }
        }

        // At least two points are needed to form a line, and this check also keeps Pt from
        // dividing by zero through Count - 1.
        if (points.Count < 2 || ActualWidth < 4 || ActualHeight < 4)
        {
            return;
        }

        // The scale always includes zero and reaches at least 1. Values 3 and 5 give lo 0, hi 5
        // and range 5; values that are all -2 give lo -2, hi 1 and range 3.
        var hi = Math.Max(1, points.Max());
        var lo = Math.Min(0, points.Min());
        var range = Math.Max(1, hi - lo);

        Point Pt(int i)
        {
            // The x position spans 0 to ActualWidth - 2. The y position keeps a 2-pixel margin, so
            // with ActualHeight 20, hi maps to y 2 and lo maps to y 18.
            var x = i * (ActualWidth - 2) / (points.Count - 1);
            var y = ActualHeight - 2 - ((points[i] - lo) / range * (ActualHeight - 4));
            return new Point(x, y);
        }

        var fillGeo = new StreamGeometry();
        using (var ctx = fillGeo.Open())
        {
            // The fill figure is closed. It starts on the bottom edge under the first point, runs
            // through every point, and drops to the bottom under the last point.
            ctx.BeginFigure(new Point(Pt(0).X, ActualHeight), true, true);
            for (int i = 0; i < points.Count; i++)
            {
                ctx.LineTo(Pt(i), true, false);
            }
            ctx.LineTo(new Point(Pt(points.Count - 1).X, ActualHeight), true, false);
        }
        fillGeo.Freeze();
        // A Stroke that is not a SolidColorBrush gives the fill and the dot the default color,
        // while the line still uses the brush itself.
        var strokeBrush = Stroke as SolidColorBrush;
        var baseColor = strokeBrush?.Color ?? Color.FromRgb(124, 140, 255);
        dc.DrawGeometry(
            new LinearGradientBrush(
                Color.FromArgb(70, baseColor.R, baseColor.G, baseColor.B),
                Color.FromArgb(0, baseColor.R, baseColor.G, baseColor.B),
                90),
            null,
            fillGeo);

        var lineGeo = new StreamGeometry();
        using (var ctx = lineGeo.Open())
        {
            ctx.BeginFigure(Pt(0), false, false);
            for (int i = 1; i < points.Count; i++)
            {
                ctx.LineTo(Pt(i), true, true);
            }
        }
        lineGeo.Freeze();
        dc.DrawGeometry(null, new Pen(Stroke, 2.1) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, lineGeo);

        // The end dot has a radius of 3.2 and is drawn last, so it sits on top of the line.
        var endPoint = Pt(points.Count - 1);
        dc.DrawEllipse(new SolidColorBrush(baseColor), null, endPoint, 3.2, 3.2);
    }
}
