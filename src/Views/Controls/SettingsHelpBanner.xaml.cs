/*
 * Shows the HelpText dependency property in the HelpBlock text element. The value is copied once
 * in the constructor and again on every property change.
 */
using System.Windows;
using System.Windows.Controls;

namespace SalonCheckin.Views.Controls;

/// <summary>
/// Banner that shows a block of help text.
/// </summary>
public partial class SettingsHelpBanner : UserControl
{
    public static readonly DependencyProperty HelpTextProperty =
        DependencyProperty.Register(
            nameof(HelpText),
            typeof(string),
            typeof(SettingsHelpBanner),
            new PropertyMetadata(string.Empty, OnHelpTextChanged));

    public SettingsHelpBanner()
    {
        InitializeComponent();
        // Change callbacks don't fire for the default value, so the current value is applied once
        // here after the element exists.
        ApplyHelpText(HelpText);
    }

    public string HelpText
    {
        get => (string)GetValue(HelpTextProperty);
        set => SetValue(HelpTextProperty, value);
    }

    private static void OnHelpTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SettingsHelpBanner banner)
        {
            banner.ApplyHelpText(e.NewValue as string);
        }
    }

    private void ApplyHelpText(string? text)
    {
        // This guards against a change arriving before InitializeComponent has created the named
        // element.
        if (HelpBlock == null)
        {
            return;
        }

        HelpBlock.Text = text ?? string.Empty;
    }
}
