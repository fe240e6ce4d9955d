/*
 * Attached property that plays a one-shot entrance animation. Setting Enabled to true hides the
 * element at once, then fades it in and slides it horizontally back to rest, either when it loads
 * or immediately if it is already loaded. The delay and slide side come from the element's index
 * in the nearest panel found by walking up the visual tree, so items in a panel cascade in from
 * alternating sides.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SalonCheckin.Helpers;

/// <summary>
/// Attached entrance animation: the element fades in and slides from
/// alternating sides, staggered by its position among its siblings.
/// </summary>
public static class CardEnter
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled",
            typeof(bool),
            typeof(CardEnter),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject obj)
        => (bool)obj.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject obj, bool value)
        => obj.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true starts anything; because the callback fires on value changes,
        // Enabled must go back to false before another true replays the animation.
        if (d is not FrameworkElement element || e.NewValue is not true)
            return;

        element.Opacity = 0;
        element.RenderTransformOrigin = new Point(0.5, 0.5);
        if (element.RenderTransform is not TranslateTransform)
            element.RenderTransform = new TranslateTransform();

        if (element.IsLoaded)
        {
            Play(element);
            return;
        }

        // The handler unhooks itself on the first Loaded, so one enable plays the animation only
        // once.
        element.Loaded += OnLoaded;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement element)
            return;

        element.Loaded -= OnLoaded;
        Play(element);
    }

    private static void Play(FrameworkElement element)
    {
        var index = IndexAmongSiblings(element);
        // Example: index 3 waits 100 + 3×80 = 340 ms and, being odd, starts 80 units to the right;
        // every index of 8 or more shares the 740 ms cap.
        var delay = TimeSpan.FromMilliseconds(100 + Math.Min(index, 8) * 80);
        var offset = index % 2 == 0 ? -80.0 : 80.0;

        var transform = element.RenderTransform as TranslateTransform ?? new TranslateTransform();
        element.RenderTransform = transform;
        transform.X = offset;
        transform.Y = 0;
        element.Opacity = 0;

        var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(450))
        {
            BeginTime = delay,
        };
        var slide = new DoubleAnimation(offset, 0, TimeSpan.FromMilliseconds(550))
        {
            BeginTime = delay,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };

        element.BeginAnimation(UIElement.OpacityProperty, fade);
        transform.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private static int IndexAmongSiblings(FrameworkElement element)
    {
        DependencyObject? current = element;
        // Climbs at most five levels and takes the first ancestor that is a Panel holding the
        // current node, so an element wrapped in containers uses its wrapper's index; with no
        // match the result is 0.
        for (var depth = 0; depth < 5 && current != null; depth++)
        {
            var parent = VisualTreeHelper.GetParent(current);
            if (parent is Panel panel && current is UIElement child)
            {
                var index = panel.Children.IndexOf(child);
                if (index >= 0)
                    return index;
            }
            current = parent;
        }
        return 0;
    }
}
