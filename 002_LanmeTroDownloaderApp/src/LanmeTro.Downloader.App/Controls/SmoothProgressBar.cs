/*
 * Adds an attached SmoothValue property to ProgressBar that moves the bar's Value toward each new
 * number with an eased animation. The change callback clamps to the bar's range and sets Value
 * directly when the bar isn't loaded or the step is tiny.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace LanmeTro.Downloader.App.Controls;

/// <summary>Animates progress changes so bars feel fluid instead of jumpy.</summary>
public static class SmoothProgressBar
{
    public static readonly DependencyProperty SmoothValueProperty =
        DependencyProperty.RegisterAttached(
            "SmoothValue",
            typeof(double),
            typeof(SmoothProgressBar),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.None, OnSmoothValueChanged));

    public static double GetSmoothValue(ProgressBar target) => (double)target.GetValue(SmoothValueProperty);

    public static void SetSmoothValue(ProgressBar target, double value) => target.SetValue(SmoothValueProperty, value);

    private static void OnSmoothValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ProgressBar bar)
            return;

        // With a range of 0..100, a SmoothValue of 130 animates to 100.
        double target = Math.Clamp((double)e.NewValue, bar.Minimum, bar.Maximum);
        if (!bar.IsLoaded)
        {
            // A running animation would override the local Value, so it is cleared first.
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = target;
            return;
        }

        // Value reports the animated value mid-animation, so a new update starts from where the
        // bar is shown.
        double from = bar.Value;
        // Steps under 0.05 are not worth animating.
        if (Math.Abs(from - target) < 0.05)
        {
            bar.BeginAnimation(RangeBase.ValueProperty, null);
            bar.Value = target;
            return;
        }

        var animation = new DoubleAnimation
        {
            From = from,
            To = target,
            Duration = TimeSpan.FromMilliseconds(320),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        bar.BeginAnimation(RangeBase.ValueProperty, animation, HandoffBehavior.SnapshotAndReplace);
    }
}
