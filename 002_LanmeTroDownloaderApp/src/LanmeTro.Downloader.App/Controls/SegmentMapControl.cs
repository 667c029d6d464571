/*
 * Draws a horizontal bar in which each download segment takes a slice matching its byte range,
 * tinted by status and filled by its progress, and shows a tooltip for the segment under the
 * mouse. When Segments is replaced, OnSegmentsChanged moves the CollectionChanged subscription to
 * the new collection. Loaded and Unloaded reattach and detach that subscription, and any
 * collection change only triggers a redraw. OnRender and OnMouseMove both sort the segments by
 * StartByte and map bytes to horizontal position through a total byte count.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LanmeTro.Downloader.App.ViewModels;

namespace LanmeTro.Downloader.App.Controls;

public sealed class SegmentMapControl : FrameworkElement
{
    /// <summary>
    /// AffectsRender redraws when a new collection is assigned; changes inside the same collection
    /// are caught by the subscription made in OnSegmentsChanged.
    /// </summary>
    public static readonly DependencyProperty SegmentsProperty =
        DependencyProperty.Register(nameof(Segments), typeof(IEnumerable<SegmentRowViewModel>), typeof(SegmentMapControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnSegmentsChanged));

    /// <summary>
    /// When null, OnRender falls back to the sum of the segments' own TotalBytes, but OnMouseMove
    /// shows a tooltip only when this is set and positive.
    /// </summary>
    public static readonly DependencyProperty TotalBytesProperty =
        DependencyProperty.Register(nameof(TotalBytes), typeof(long?), typeof(SegmentMapControl), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The collection currently subscribed to, kept so the handler can be removed from that exact
    /// instance when Segments changes or the control unloads.
    /// </summary>
    private INotifyCollectionChanged? _notifying;

    public IEnumerable<SegmentRowViewModel>? Segments { get => (IEnumerable<SegmentRowViewModel>?)GetValue(SegmentsProperty); set => SetValue(SegmentsProperty, value); }

    public long? TotalBytes { get => (long?)GetValue(TotalBytesProperty); set => SetValue(TotalBytesProperty, value); }

    public SegmentMapControl()
    {
        MinHeight = 32;
        Focusable = true;
        MouseMove += OnMouseMove;
        // Removing before adding keeps a repeated Loaded from attaching the handler twice, and
        // restores the subscription that Unloaded dropped.
        Loaded += (_, _) => { if (_notifying is not null) { _notifying.CollectionChanged -= CollectionChanged; _notifying.CollectionChanged += CollectionChanged; } InvalidateVisual(); };
        Unloaded += (_, _) => { if (_notifying is not null) _notifying.CollectionChanged -= CollectionChanged; };
    }

    private static void OnSegmentsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = (SegmentMapControl)d;
        if (control._notifying is not null)
            control._notifying.CollectionChanged -= control.CollectionChanged;
        control._notifying = e.NewValue as INotifyCollectionChanged;
        if (control._notifying is not null)
            control._notifying.CollectionChanged += control.CollectionChanged;
        control.InvalidateVisual();
    }

    private void CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var bounds = new Rect(0, 0, ActualWidth, ActualHeight);
        dc.DrawRoundedRectangle(Brushes.White, new Pen(new SolidColorBrush(Color.FromRgb(204, 212, 222)), 1), bounds, 3, 3);

        var ordered = (Segments?.OrderBy(x => x.StartByte).ToArray()) ?? [];
        var total = TotalBytes ?? ordered.Sum(x => x.TotalBytes);
        // An empty or null segment list, or a total of zero, leaves only the frame drawn.
        if (total <= 0 || ordered.Length == 0) return;

        // Inset by 3 pixels on each side to stay inside the rounded border; Math.Max keeps the
        // size non-negative when the control is under 6 pixels.
        var inner = new Rect(3, 3, Math.Max(0, ActualWidth - 6), Math.Max(0, ActualHeight - 6));
        foreach (var segment in ordered)
        {
            // EndByte is inclusive, hence the +1 below: with a total of 1000, bytes 250..499 span
            // 25% to 50% of the inner width.
            double left = inner.Left + inner.Width * Math.Clamp(segment.StartByte / (double)total, 0, 1);
            double right = inner.Left + inner.Width * Math.Clamp((segment.EndByte + 1) / (double)total, 0, 1);
            // A segment that has bytes gets at least one pixel so tiny ranges stay visible; a
            // zero-byte segment or zero-width area gets width 0 and is skipped.
            double width = Math.Max(segment.TotalBytes > 0 && inner.Width > 0 ? 1 : 0, right - left);
            if (width <= 0) continue;
            // The width is capped at the inner right edge so the one-pixel minimum cannot spill
            // past the frame.
            var cell = new Rect(left, inner.Top, Math.Min(width, inner.Right - left), inner.Height);
            var background = segment.Status == "Error" ? new SolidColorBrush(Color.FromRgb(255, 112, 67)) : new SolidColorBrush(Color.FromRgb(229, 234, 240));
            dc.DrawRectangle(background, null, cell);
            // Progress is a percentage, so 50 fills half the cell; values outside 0..100 are
            // clamped.
            double filled = cell.Width * Math.Clamp(segment.Progress / 100, 0, 1);
            if (filled > 0)
            {
                var fillColor = segment.Status == "Completed" ? Color.FromRgb(0, 191, 165) : Color.FromRgb(30, 136, 229);
                dc.DrawRectangle(new SolidColorBrush(fillColor), null, new Rect(cell.X, cell.Y, filled, cell.Height));
            }
            // The white outline separates neighbouring cells.
            dc.DrawRectangle(null, new Pen(Brushes.White, 1), cell);
        }
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        var ordered = Segments?.OrderBy(x => x.StartByte).ToArray() ?? [];
        if (ordered.Length == 0 || TotalBytes is not > 0) { ToolTip = null; return; }
        // Math.Max(1, …) avoids a division by zero before layout; X 150 of width 300 with
        // TotalBytes 1000 gives byteAt 500.
        double ratio = Math.Clamp(e.GetPosition(this).X / Math.Max(1, ActualWidth), 0, 1);
        long byteAt = (long)(ratio * TotalBytes.Value);
        // EndByte is inclusive here too; a byte in no segment clears the tooltip.
        var item = ordered.FirstOrDefault(x => byteAt >= x.StartByte && byteAt <= x.EndByte);
        ToolTip = item is null ? null : $"{LanmeTro.Downloader.App.Resources.LocalizationManager.Instance["SegmentNumber"]} {item.Number} · {DownloadItemViewModel.FormatBytes(item.StartByte)}–{DownloadItemViewModel.FormatBytes(item.EndByte)} · {item.Progress:0.0}% · {item.Info}";
    }
}
