/*
 * Restyles the Upsell_Selection page in place by walking the window's visual tree, leaving the
 * page's own markup untouched. Start hooks the app view model's PropertyChanged and the window's
 * LayoutUpdated. Entering UpsellSelection resets a pass count, queues one immediate apply and
 * starts a 250 ms timer that re-applies up to eight times; layout updates queue further applies
 * only while the timer is idle and fewer than eight passes have run. Each apply finds the
 * UpsellSelectionPage, puts scrolled ItemsControls into a three-column grid, fixes card geometry
 * and fonts, then restyles Continue/Skip and moves them into one horizontal StackPanel. String
 * tags on touched elements let repeated passes skip regrouping already done.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using SalonCheckin.State;
using SalonCheckin.ViewModels;
using SalonCheckin.Views;

namespace SalonCheckin.UpsellUI;

/// <summary>
/// Centers Upsell_Selection cards and reshapes the Continue/Skip action group.
///
/// The card panel becomes a centered three-column UniformGrid, each card is
/// fixed at 360x180, and the Continue/Skip buttons are moved into a
/// horizontal action group.
/// </summary>
public sealed class UpsellUiOverride
{
    /// <summary>
    /// Single shared instance; the private constructor keeps all callers on it, so the started
    /// flag, timer and pass count below are process-wide.
    /// </summary>
    public static UpsellUiOverride Instance { get; } = new();

    private static readonly Thickness CardPadding = new(20, 16, 20, 16);
    private static readonly Thickness CardMargin = new(14);
    private static readonly Thickness PageMargin = new(0);
    private static readonly Thickness ActionPadding = new(28, 18, 28, 18);
    /// <summary>
    /// StyleUpsellCards sets Width, MinWidth and MaxWidth (and the heights) to these, so with a 14
    /// margin on each side three cards need 3 × (360 + 28) = 1164 units of width.
    /// </summary>
    private const double CardWidth = 360;
    private const double CardHeight = 180;
    private const int GridColumns = 3;

    /// <summary>
    /// Frozen so the same brush objects can be assigned to buttons on every pass without WPF
    /// tracking changes on them.
    /// </summary>
    private static readonly SolidColorBrush SkipBorderBrush = CreateFrozenBrush(26, 107, 99);
    private static readonly SolidColorBrush SkipForeground = CreateFrozenBrush(26, 107, 99);
    private static readonly SolidColorBrush ContinueBrush = CreateFrozenBrush(224, 122, 95);

    private AppStateViewModel? _app;
    private Window? _window;
    /// <summary>
    /// Created on the first ScheduleApply and reused afterwards; StopTimer only stops it.
    /// </summary>
    private DispatcherTimer? _applyTimer;
    private bool _started;
    /// <summary>
    /// Counts completed timer ticks since the last ScheduleApply; reaching eight stops the timer
    /// and also blocks LayoutUpdated-triggered applies.
    /// </summary>
    private int _applyPasses;

    private UpsellUiOverride()
    {
    }

    private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        if (brush.CanFreeze) brush.Freeze();
        return brush;
    }

    public void Start(IServiceProvider services, Window window)
    {
        // A second Start while running is ignored, so the handlers are never attached twice.
        if (_started) return;
        _app = services.GetService(typeof(AppStateViewModel)) as AppStateViewModel;
        // Without an AppStateViewModel nothing is hooked and _started stays false, so a later
        // Start can try again.
        if (_app is null) return;
        _window = window;
        _app.PropertyChanged += OnAppPropertyChanged;
        _window.LayoutUpdated += OnLayoutUpdated;
        _started = true;
    }

    public void Stop()
    {
        // An ApplyNow already queued on the dispatcher still runs after Stop but returns at once,
        // because _window and _app are cleared.
        if (!_started) return;
        _started = false;
        StopTimer();

        if (_app is not null)
            _app.PropertyChanged -= OnAppPropertyChanged;

        if (_window is not null)
            _window.LayoutUpdated -= OnLayoutUpdated;

        _app = null;
        _window = null;
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name is the INotifyPropertyChanged signal that all properties
        // may have changed, so the state is re-read then as well.
        if (e.PropertyName is null or "" or "CurrentState")
        {
            if (_app?.CurrentState == AppState.UpsellSelection)
                ScheduleApply();
            else
                StopTimer();
        }
    }

    private void OnLayoutUpdated(object? sender, EventArgs e)
    {
        if (_app?.CurrentState != AppState.UpsellSelection) return;
        if (_applyTimer?.IsEnabled == true) return;
        // Once eight timer passes have completed, layout updates stop queuing applies until the
        // next ScheduleApply resets the count; before that, each layout update while the timer is
        // idle queues one at Background priority.
        if (_applyPasses >= 8) return;
        Application.Current?.Dispatcher.BeginInvoke(ApplyNow, DispatcherPriority.Background);
    }

    private void ScheduleApply()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Without a running Application there is no dispatcher, so nothing is scheduled and the
        // count is left as it is.
        if (dispatcher is null) return;
        _applyPasses = 0;
        if (_applyTimer is null)
        {
            // Loaded priority places each tick behind pending data-binding and render work, which
            // run at higher priorities.
            _applyTimer = new DispatcherTimer(DispatcherPriority.Loaded)
            {
                Interval = TimeSpan.FromMilliseconds(250)
            };
            _applyTimer.Tick += (_, _) =>
            {
                ApplyNow();
                _applyPasses++;
                // Eight ticks at 250 ms give about two seconds of re-applying after each entry
                // into the state, so cards generated in that window are also styled.
                if (_applyPasses >= 8) StopTimer();
            };
        }
        if (!_applyTimer.IsEnabled) _applyTimer.Start();
        // Styles the page right away instead of waiting 250 ms for the first tick.
        dispatcher.BeginInvoke(ApplyNow, DispatcherPriority.Loaded);
    }

    private void StopTimer()
    {
        if (_applyTimer is null) return;
        _applyTimer.Stop();
    }

    private void ApplyNow()
    {
        // Re-checks the state because a queued apply can run after the state has moved on.
        if (_window is null || _app?.CurrentState != AppState.UpsellSelection) return;
        var page = FindVisualChild<UpsellSelectionPage>(_window);
        if (page is null) return;
        ImproveServiceCards(page);
        ImproveFooterActions(page);
    }

    // ---------------------------------------------------------------
    // Service / add-on cards — three-column grid, centered, fixed card size
    // ---------------------------------------------------------------
    private static void ImproveServiceCards(DependencyObject page)
    {
        foreach (var items in FindVisualChildren<ItemsControl>(page))
        {
            // Only ItemsControls with a ScrollViewer somewhere above them are treated as card
            // lists.
            if (VisualTreeHelper.GetParent(items) is not ScrollViewer &&
                FindAncestor<ScrollViewer>(items) is null) continue;
            ApplyExpandingGridPanel(items);
            StyleUpsellCards(items);
        }
    }

    private static void ApplyExpandingGridPanel(ItemsControl items)
    {
        items.HorizontalAlignment = HorizontalAlignment.Center;
        items.VerticalAlignment = VerticalAlignment.Top;
        items.Margin = PageMargin;

        // The container style is replaced until the list is tagged, or whenever its style targets
        // something other than ContentPresenter, the container a plain ItemsControl generates;
        // centring each presenter keeps cards from stretching across their cell.
        if (items.ItemContainerStyle?.TargetType != typeof(ContentPresenter) ||
            (items.Tag as string) != "UpsellUi.Grid")
        {
            var containerStyle = new Style(typeof(ContentPresenter));
            containerStyle.Setters.Add(new Setter(
                FrameworkElement.HorizontalAlignmentProperty,
                HorizontalAlignment.Center));
            containerStyle.Setters.Add(new Setter(
                FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Center));
            containerStyle.Setters.Add(new Setter(
                FrameworkElement.MarginProperty,
                new Thickness(0)));
            items.ItemContainerStyle = containerStyle;
        }

        // Nested grid: keeps a 3-up card row when the outer panel stretches.
        if ((items.Tag as string) != "UpsellUi.Grid")
        {
            var uniform = new FrameworkElementFactory(typeof(UniformGrid));
            uniform.SetValue(UniformGrid.ColumnsProperty, GridColumns);
            uniform.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                HorizontalAlignment.Center);
            uniform.SetValue(FrameworkElement.VerticalAlignmentProperty,
                VerticalAlignment.Top);
            // Assigning ItemsPanel makes WPF rebuild the panel, so it happens once per list,
            // guarded by the tag set next.
            items.ItemsPanel = new ItemsPanelTemplate(uniform);
            items.Tag = "UpsellUi.Grid";
        }

        // Forces three centred columns on every already-realized UniformGrid in the subtree,
        // including any inside the cards themselves.
        foreach (var grid in FindVisualChildren<UniformGrid>(items))
        {
            grid.Columns = GridColumns;
            grid.HorizontalAlignment = HorizontalAlignment.Center;
        }
    }

    private static void StyleUpsellCards(DependencyObject root)
    {
        foreach (var border in FindVisualChildren<Border>(root))
        {
            if (!IsUpsellServiceCard(border)) continue;

            // Equal Width, MinWidth and MaxWidth (and likewise for height) pin the size, so
            // neither the grid cell nor the card's content can change it.
            border.Width = CardWidth;
            border.Height = CardHeight;
            border.MinWidth = CardWidth;
            border.MinHeight = CardHeight;
            border.MaxWidth = CardWidth;
            border.MaxHeight = CardHeight;
            border.Padding = CardPadding;
            border.Margin = CardMargin;
            border.CornerRadius = new CornerRadius(24);
            border.HorizontalAlignment = HorizontalAlignment.Center;
            border.VerticalAlignment = VerticalAlignment.Center;
            // Lets the next pass accept this card in IsUpsellServiceCard without searching for its
            // Add button.
            border.Tag = "UpsellUi.Card";

            foreach (var text in FindVisualChildren<TextBlock>(border))
            {
                text.TextWrapping = TextWrapping.Wrap;
                // Only text that already had a small height cap (above 0, at most 80) is tightened
                // to 40 with an ellipsis; the default MaxHeight is PositiveInfinity, so uncapped
                // text just wraps.
                if (!double.IsNaN(text.MaxHeight) && text.MaxHeight > 0 && text.MaxHeight <= 80)
                {
                    text.MaxHeight = 40;
                    text.TextTrimming = TextTrimming.CharacterEllipsis;
                }
                // The first matching range wins: 32 becomes 42, 20 becomes 22, 19 becomes 22
                // rather than 18, 17 becomes 18, 14 becomes 13, and sizes such as 26 or 10 stay as
                // they are.
                if (text.FontSize >= 30) text.FontSize = 42;
                else if (text.FontSize >= 18 && text.FontSize <= 24) text.FontSize = 22;
                else if (text.FontSize >= 16 && text.FontSize <= 19) text.FontSize = 18;
                else if (text.FontSize >= 12 && text.FontSize <= 15) text.FontSize = 13;
            }

            foreach (var button in FindVisualChildren<Button>(border))
            {
                // Only the card's Add button is enlarged and pushed to the right edge; other
                // buttons in the card keep their look.
                if (!IsContent(button, "Add")) continue;
                button.MinHeight = 56;
                button.MinWidth = 88;
                button.Padding = new Thickness(16, 12, 16, 12);
                button.FontSize = 18;
                button.FontWeight = FontWeights.SemiBold;
                button.Margin = new Thickness(8, 0, 0, 0);
                button.VerticalAlignment = VerticalAlignment.Center;
                button.HorizontalAlignment = HorizontalAlignment.Right;
            }
        }
    }

    /// <summary>
    /// A Border counts as a card when tagged on an earlier pass, or when it contains an Add button
    /// and has an explicit width of 250–420 or else a top-left corner radius of at least 12: Width
    /// 300 qualifies, auto width with radius 16 qualifies, Width 500 with radius 8 does not.
    /// </summary>
    private static bool IsUpsellServiceCard(Border border)
    {
        if ((border.Tag as string) == "UpsellUi.Card") return true;

        bool hasAdd = false;
        foreach (var button in FindVisualChildren<Button>(border))
        {
            if (IsContent(button, "Add"))
            {
                hasAdd = true;
                break;
            }
        }
        if (!hasAdd) return false;

        // Prefer narrow route-card geometry; fall back to corner + Add button.
        if (!double.IsNaN(border.Width))
        {
            // Width is NaN when never set, so only explicit widths reach this test, and an
            // out-of-range width still falls through to the corner check.
            var w = border.Width;
            if (w >= 250 && w <= 420) return true;
        }
        return border.CornerRadius.TopLeft >= 12;
    }

    private static T? FindAncestor<T>(DependencyObject? node) where T : DependencyObject
    {
        // Starts with node itself and returns null once it passes the root.
        while (node is not null)
        {
            if (node is T typed) return typed;
            node = VisualTreeHelper.GetParent(node);
        }
        return null;
    }

    // ---------------------------------------------------------------
    // Continue (primary) + Skip (outlined secondary) action group
    // ---------------------------------------------------------------
    private static void ImproveFooterActions(DependencyObject page)
    {
        // Find the actual Continue/Skip buttons by content.
        Button? continueBtn = null;
        Button? skipBtn = null;
        // If several buttons match, the last one in tree order is kept.
        foreach (var button in FindVisualChildren<Button>(page))
        {
            if (IsContent(button, "Continue")) continueBtn = button;
            else if (IsContent(button, "Skip")) skipBtn = button;
        }

        // With either button missing, the footer is left untouched, styling included.
        if (continueBtn is null || skipBtn is null) return;

        // Styles are set on every pass, before the regrouping check, so later changes to these
        // properties are reset on the next pass.
        StyleContinue(continueBtn);
        StyleSkip(skipBtn);

        // Already reshaped by this override (e.g. re-applied) — just refresh.
        if (continueBtn.Parent is StackPanel existingActions &&
            (existingActions.Tag as string) == "UpsellUi.Actions")
        {
            // Continue already sits in the tagged group, so only spacing and orientation are
            // restored, which keeps later passes from nesting a new group.
            continueBtn.Margin = new Thickness(0, 0, 32, 0);
            skipBtn.Margin = new Thickness(0);
            existingActions.Orientation = Orientation.Horizontal;
            return;
        }

        // Whenever the check below passes this is Continue's Panel, and it becomes the host if the
        // page has no DockPanel.
        var parent = VisualTreeHelper.GetParent(continueBtn) as Panel
                  ?? VisualTreeHelper.GetParent(skipBtn) as Panel;
        // A button whose visual parent is not a Panel cannot be removed through Children, so with
        // either one outside a Panel the layout is left as it is.
        if (parent is null || VisualTreeHelper.GetParent(continueBtn) is not Panel
            || VisualTreeHelper.GetParent(skipBtn) is not Panel) return;

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = PageMargin,
            Tag = "UpsellUi.Actions"
        };

        // An element can have only one parent in WPF, and adding it while still attached throws,
        // so both leave their panels first.
        Detach(continueBtn);
        Detach(skipBtn);

        // The first DockPanel found depth-first anywhere in the page receives the group, which may
        // not be the buttons' original container.
        var host = FindVisualChild<DockPanel>(page) ?? parent;

        continueBtn.Margin = new Thickness(0, 0, 32, 0);
        skipBtn.Margin = new Thickness(0);
        continueBtn.VerticalAlignment = VerticalAlignment.Center;
        skipBtn.VerticalAlignment = VerticalAlignment.Center;
        continueBtn.HorizontalAlignment = HorizontalAlignment.Left;
        skipBtn.HorizontalAlignment = HorizontalAlignment.Left;

        // Continue goes left and Skip right, with Continue's right margin of 32 as the gap.
        actions.Children.Add(continueBtn);
        actions.Children.Add(skipBtn);

        if (host is DockPanel dock)
        {
            DockPanel.SetDock(actions, Dock.Right);
            dock.Children.Add(actions);
        }
        else
        {
            host.Children.Add(actions);
        }
    }

    private static void Detach(FrameworkElement element)
    {
        // Removes only when the visual parent is a Panel; otherwise the element stays where it is.
        if (VisualTreeHelper.GetParent(element) is Panel parent)
            parent.Children.Remove(element);
    }

    private static void StyleContinue(Button btn)
    {
        // Primary look: accent fill, white text, no border, at least 48 high and 220 wide.
        btn.MinHeight = 48;
        btn.MinWidth = 220;
        btn.Padding = ActionPadding;
        btn.FontSize = 22;
        btn.FontWeight = FontWeights.SemiBold;
        btn.Background = ContinueBrush;
        btn.Foreground = System.Windows.Media.Brushes.White;
        btn.BorderThickness = new Thickness(0);
        btn.Cursor = System.Windows.Input.Cursors.Hand;
    }

    private static void StyleSkip(Button btn)
    {
        btn.MinHeight = 48;
        btn.MinWidth = 200;
        btn.Padding = ActionPadding;
        btn.FontSize = 20;
        btn.FontWeight = FontWeights.SemiBold;
        btn.Background = System.Windows.Media.Brushes.Transparent;
        btn.Foreground = SkipForeground;
        btn.BorderBrush = SkipBorderBrush;
        btn.BorderThickness = new Thickness(2);
        btn.Cursor = System.Windows.Input.Cursors.Hand;
        // Overrides any dimming set earlier on the button, so the outlined Skip shows at full
        // strength.
        btn.Opacity = 1;
    }

    private static bool IsContent(Button btn, string text)
    {
        // Matches ignoring case, so "continue" equals "Continue"; non-string content matches only
        // when its ToString() text equals the label, and null content never does.
        if (btn.Content is string s)
            return s.Equals(text, StringComparison.OrdinalIgnoreCase);
        return btn.Content?.ToString()?.Equals(text, StringComparison.OrdinalIgnoreCase) == true;
    }

    // ---------------------------------------------------------------
    // Visual-tree helpers
    // ---------------------------------------------------------------
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        // Depth-first pre-order search that returns the first T below parent, never parent itself,
        // or null when none exists.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed) return typed;
            var nested = FindVisualChild<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent)
        where T : DependencyObject
    {
        // Lazily yields every T below parent in depth-first order, descending into matches too, so
        // nested matches follow their container.
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typed) yield return typed;
            foreach (var nested in FindVisualChildren<T>(child))
                yield return nested;
        }
    }
}
