/*
 * Renders a dark rounded sparkline of recent speed samples, with a translucent gradient under the
 * line and, when space allows, the latest sample as a bytes-per-second label. OnSamplesChanged
 * moves the CollectionChanged subscription to each new collection, so both replacement and
 * in-place changes redraw. Each render drops NaN and infinite samples and scales the rest against
 * a maximum with headroom. It builds two frozen StreamGeometry paths from the same points, one
 * stroked and one filled.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media;
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Controls;

/// <summary>Compact sparkline for current download speed.</summary>
public sealed class SpeedGraphControl : FrameworkElement
{
    /// <summary>
    /// AffectsRender covers replacing the collection; OnSamplesChanged covers changes inside it.
    /// </summary>
    public static readonly DependencyProperty SamplesProperty =
        DependencyProperty.Register(nameof(Samples), typeof(IEnumerable<double>), typeof(SpeedGraphControl),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSamplesChanged));

    public static readonly DependencyProperty PeakSpeedTextProperty =
        DependencyProperty.Register(nameof(PeakSpeedText), typeof(string), typeof(SpeedGraphControl),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The subscribed collection, kept so its handler can be removed when Samples changes.
    /// </summary>
    private INotifyCollectionChanged? _notifying;

    public IEnumerable<double>? Samples { get => (IEnumerable<double>?)GetValue(SamplesProperty); set => SetValue(SamplesProperty, value); }

    public string? PeakSpeedText { get => (string?)GetValue(PeakSpeedTextProperty); set => SetValue(PeakSpeedTextProperty, value); }

    public SpeedGraphControl()
    {
        MinHeight = 26;
        MinWidth = 120;
        SnapsToDevicePixels = true;
        // Forced LeftToRight so the time axis and label placement are not mirrored under a
        // right-to-left parent.
        FlowDirection = FlowDirection.LeftToRight;
    }

    private static void OnSamplesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (SpeedGraphControl)d;
        if (control._notifying is not null)
            control._notifying.CollectionChanged -= control.OnCollectionChanged;
        control._notifying = e.NewValue as INotifyCollectionChanged;
        if (control._notifying is not null)
            control._notifying.CollectionChanged += control.OnCollectionChanged;
        control.InvalidateVisual();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double w = ActualWidth;
        double h = ActualHeight;
        // Below 8 pixels the 4-pixel padding leaves no room, so nothing is drawn, not even the
        // background.
        if (w < 8 || h < 8)
            return;

        var background = new SolidColorBrush(Color.FromRgb(33, 34, 32));
        var border = new Pen(new SolidColorBrush(Color.FromRgb(62, 64, 61)), 1);
        var rect = new Rect(0, 0, w, h);
        dc.DrawRoundedRectangle(background, border, rect, 5, 5);

        // Subtle grid lines.
        var gridPen = new Pen(new SolidColorBrush(Color.FromArgb(35, 80, 81, 79)), 1)
        {
            DashStyle = DashStyles.Dot
        };
        dc.DrawLine(gridPen, new Point(4, h * 0.35), new Point(w - 4, h * 0.35));
        dc.DrawLine(gridPen, new Point(4, h * 0.7), new Point(w - 4, h * 0.7));

        var values = Samples?.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToArray() ?? [];
        // A line needs two points; with fewer, a faint baseline 5 pixels above the bottom is drawn
        // instead.
        if (values.Length < 2)
        {
            var flatPen = new Pen(new SolidColorBrush(Color.FromArgb(140, 36, 123, 160)), 1.5);
            dc.DrawLine(flatPen, new Point(4, h - 5), new Point(w - 4, h - 5));
            return;
        }

        // The scale top is 12% above the highest sample and never below 1024: a peak of 500 is
        // drawn against 1024, a peak of 10000 against 11200.
        double max = Math.Max(1024, values.Max() * 1.12);
        double left = 4;
        double right = w - 4;
        double top = 4;
        double bottom = h - 4;
        // Kept at least 1 so the geometry stays well-formed in very narrow or short controls.
        double span = Math.Max(1, right - left);
        double height = Math.Max(1, bottom - top);

        var geometry = new StreamGeometry();
        var fillGeometry = new StreamGeometry();
        using (StreamGeometryContext ctx = geometry.Open())
        using (StreamGeometryContext fillCtx = fillGeometry.Open())
        {
            for (int i = 0; i < values.Length; i++)
            {
                // Samples are spaced evenly; with 5 values over a span of 100, points fall at x =
                // 4, 29, 54, 79, 104.
                double x = left + (i / (double)(values.Length - 1)) * span;
                double norm = Math.Clamp(values[i] / max, 0, 1);
                // Y grows downward, so larger speeds are subtracted from bottom.
                double y = bottom - norm * height;
                var pt = new Point(x, y);

                if (i == 0)
                {
                    ctx.BeginFigure(pt, isFilled: false, isClosed: false);
                    // The fill figure starts at the bottom-left corner and climbs unstroked to the
                    // first point, then traces the line.
                    fillCtx.BeginFigure(new Point(left, bottom), isFilled: true, isClosed: true);
                    fillCtx.LineTo(pt, isStroked: false, isSmoothJoin: false);
                }
                else
                {
                    ctx.LineTo(pt, isStroked: true, isSmoothJoin: true);
                    fillCtx.LineTo(pt, isStroked: false, isSmoothJoin: false);
                }
            }

            // Dropping to the bottom-right corner and closing the figure turns the area under the
            // curve into a fillable shape.
            fillCtx.LineTo(new Point(right, bottom), isStroked: false, isSmoothJoin: false);
        }

        // Frozen geometries and brushes are read-only, so WPF needs no change tracking for them.
        geometry.Freeze();
        fillGeometry.Freeze();

        var fillBrush = new LinearGradientBrush(
            Color.FromArgb(90, 36, 123, 160),
            Color.FromArgb(10, 112, 193, 179),
            new Point(0, 0),
            new Point(0, 1));
        fillBrush.Freeze();

        var linePen = new Pen(new SolidColorBrush(Color.FromRgb(112, 193, 179)), 1.8);
        linePen.Freeze();

        // The fill is drawn first so the line sits on top.
        dc.DrawGeometry(fillBrush, null, fillGeometry);
        dc.DrawGeometry(null, linePen, geometry);

        double current = values[^1];
        // The label appears only for a positive latest sample and a control at least 110 pixels
        // wide.
        if (current > 0 && w >= 110)
        {
            var typeface = new Typeface("Segoe UI Semibold");
            var ft = new FormattedText(
                DownloadItemViewModel.FormatBytes((long)current) + "/s",
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                typeface,
                10,
                new SolidColorBrush(Color.FromRgb(255, 224, 102)),
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // Right-aligned 6 pixels from the edge and 3 below the top.
            dc.DrawText(ft, new Point(w - ft.Width - 6, 3));
        }
    }
}
