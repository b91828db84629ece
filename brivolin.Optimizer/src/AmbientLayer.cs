/*
 * Paints four large soft radial glows on a canvas and drifts them slowly as a non-interactive
 * background. A DispatcherTimer advances a shared phase every 800 ms, and each glow's translate
 * transform follows sine and cosine paths from it, while sizes and positions are set only after a
 * size change. The timer runs only while the property is enabled, the layer is visible, its host
 * window is active, and FreeSlotStore allows background effects without reduced motion; loading,
 * unloading, visibility, activation and property changes each re-check this.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using brivolin.Optimizer.Application;

namespace brivolin.Optimizer;

public sealed class AmbientLayer : Canvas
{
    public static readonly DependencyProperty IsAmbientEnabledProperty =
        DependencyProperty.Register(
            nameof(IsAmbientEnabled),
            typeof(bool),
            typeof(AmbientLayer),
            new PropertyMetadata(true, OnEnabled));

    private readonly DispatcherTimer _timer;
    /// <summary>
    /// These starting sizes last only until the first LayoutStatic call, which resets each glow to
    /// a scaled size.
    /// </summary>
    private readonly Ellipse _blue = Glow(720, Color.FromRgb(34, 50, 120));
    private readonly Ellipse _teal = Glow(560, Color.FromRgb(8, 72, 88));
    private readonly Ellipse _violet = Glow(460, Color.FromRgb(56, 24, 88));
    private readonly Ellipse _gold = Glow(380, Color.FromRgb(90, 58, 18));
    private readonly TranslateTransform _blueShift = new();
    private readonly TranslateTransform _tealShift = new();
    private readonly TranslateTransform _violetShift = new();
    private readonly TranslateTransform _goldShift = new();
    private Window? _host;
    /// <summary>
    /// Assumed active until a host window is found, so a layer with no window can still animate.
    /// </summary>
    private bool _windowActive = true;
    private double _t;
    /// <summary>
    /// Cleared on every resize so the glows are placed again; it stays false while the layer is
    /// under 8 pixels, and Step retries then.
    /// </summary>
    private bool _laidOut;

    public bool IsAmbientEnabled
    {
        get => (bool)GetValue(IsAmbientEnabledProperty);
        set => SetValue(IsAmbientEnabledProperty, value);
    }

    public AmbientLayer()
    {
        // Input passes through to the content beneath, and clipping keeps the oversized glows
        // inside the layer.
        IsHitTestVisible = false;
        ClipToBounds = true;
        _blue.RenderTransform = _blueShift;
        _teal.RenderTransform = _tealShift;
        _violet.RenderTransform = _violetShift;
        _gold.RenderTransform = _goldShift;
        Children.Add(_blue);
        Children.Add(_teal);
        Children.Add(_violet);
        Children.Add(_gold);

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        _timer.Tick += (_, _) => Step();

        Loaded += (_, _) => AttachHost();
        Unloaded += (_, _) => DetachHost();
        IsVisibleChanged += (_, _) => SyncTimer();
        SizeChanged += (_, _) =>
        {
            _laidOut = false;
            LayoutStatic();
        };
    }

    private void AttachHost()
    {
        _host = System.Windows.Window.GetWindow(this);
        if (_host is not null)
        {
            _host.Activated += OnActivated;
            _host.Deactivated += OnDeactivated;
            // Reads the window's current state, since the layer may load into a window that is
            // already inactive.
            _windowActive = _host.IsActive;
        }

        SyncTimer();
    }

    private void DetachHost()
    {
        if (_host is not null)
        {
            // Unsubscribing stops the window from holding references to this layer after it
            // unloads.
            _host.Activated -= OnActivated;
            _host.Deactivated -= OnDeactivated;
            _host = null;
        }

        _timer.Stop();
    }

    private void OnActivated(object sender, EventArgs e)
    {
        _windowActive = true;
        SyncTimer();
    }

    private void OnDeactivated(object sender, EventArgs e)
    {
        _windowActive = false;
        SyncTimer();
    }

    private void SyncTimer()
    {
        var appActive = _windowActive
            && FreeSlotStore.BackgroundEffects
            && !FreeSlotStore.RuntimeReducedMotion;
        if (IsAmbientEnabled && IsVisible && appActive)
        {
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    private void LayoutStatic()
    {
        if (ActualWidth < 8 || ActualHeight < 8)
        {
            return;
        }

        // Scale follows the larger ratio to a 1920 by 1080 area, kept between 1 and 1.6; a 2560 by
        // 1440 layer gives 1.33, making the blue glow about 747 pixels wide.
        var scale = Math.Clamp(Math.Max(ActualWidth / 1920.0, ActualHeight / 1080.0), 1.0, 1.6);
        if (!_laidOut)
        {
            _blue.Width = _blue.Height = 560 * scale;
            _teal.Width = _teal.Height = 440 * scale;
            _violet.Width = _violet.Height = 360 * scale;
            _gold.Width = _gold.Height = 300 * scale;
            Canvas.SetLeft(_blue, 8);
            Canvas.SetTop(_blue, -110);
            // Teal is placed from the bottom right corner but never past the left or top edge.
            Canvas.SetLeft(_teal, Math.Max(0, ActualWidth - 440));
            Canvas.SetTop(_teal, Math.Max(0, ActualHeight - 360));
            Canvas.SetLeft(_violet, ActualWidth * 0.44);
            Canvas.SetTop(_violet, -50);
            Canvas.SetLeft(_gold, ActualWidth * 0.62);
            Canvas.SetTop(_gold, ActualHeight * 0.12);
            _laidOut = true;
        }
    }

    private void Step()
    {
        if (!IsAmbientEnabled || !IsVisible || ActualWidth < 8)
        {
            return;
        }

        if (!_laidOut)
        {
            LayoutStatic();
        }

        // Each axis has its own frequency so the glows drift out of step; blue's horizontal cycle
        // is 2π/0.55 ≈ 11.4 phase units, about 286 ticks or 229 seconds. Amplitudes are pixel
        // offsets from the static position.
        _t += 0.04;
        _blueShift.X = Math.Sin(_t * 0.55) * 36;
        _blueShift.Y = Math.Cos(_t * 0.42) * 22;
        _tealShift.X = Math.Cos(_t * 0.38) * 28;
        _tealShift.Y = Math.Sin(_t * 0.31) * 18;
        _violetShift.X = Math.Sin(_t * 0.24) * 40;
        _violetShift.Y = Math.Cos(_t * 0.33) * 16;
        _goldShift.X = Math.Sin(_t * 0.21) * 22;
        _goldShift.Y = Math.Cos(_t * 0.27) * 14;
    }

    private static void OnEnabled(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is AmbientLayer layer)
        {
            layer.SyncTimer();
        }
    }

    private static Ellipse Glow(double size, Color color)
    {
        var brush = new RadialGradientBrush(color, Color.FromArgb(0, 0, 0, 0));
        // A frozen brush can't change, so WPF need not track it for change notifications.
        brush.Freeze();
        // Bitmap caching at 0.6 scale renders each glow once into a smaller bitmap, so moving its
        // transform reuses that bitmap instead of redrawing the gradient.
        return new Ellipse
        {
            Width = size,
            Height = size,
            Fill = brush,
            CacheMode = new BitmapCache
            {
                RenderAtScale = 0.6,
                EnableClearType = false,
                SnapsToDevicePixels = true
            }
        };
    }
}
