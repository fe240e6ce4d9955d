/*
 * Shows a billing web page inside an embedded WebView2 control, and falls back to a message with
 * an open-in-browser option when the control can't start. The constructor fixes the address once.
 * OnLoaded builds the WebView2 environment, initializes the control and navigates to that address.
 * The refresh and open-externally handlers reuse the same address and the initialized control.
 */
using System;
using System.Diagnostics;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using SalonCheckin.Services.Ui;

namespace SalonCheckin.Views.Billing;

public partial class BillingPortalWindow : Window
{
    private readonly string _portalUrl;
    /// <summary>
    /// Loaded can be raised more than once, and this flag stops the control from being initialized
    /// and navigated a second time.
    /// </summary>
    private bool _initialized;

    public BillingPortalWindow(string portalUrl)
    {
        // A null, empty or whitespace-only argument falls back to the built-in default address;
        // any other value is used trimmed.
        _portalUrl = string.IsNullOrWhiteSpace(portalUrl)
            ? "https://checkin-vendor.example/client-checkin.html#pricing-section"
            : portalUrl.Trim();
        InitializeComponent();
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_initialized)
        {
            return;
        }

        // The flag is set before the first await, so a Loaded event that arrives while
        // initialization is still pending also returns early.
        _initialized = true;

        try
        {
            CoreWebView2Environment environment = await WebView2HostHelper.CreateEnvironmentAsync("billing");
            await PortalWebView.EnsureCoreWebView2Async(environment);
            PortalWebView.CoreWebView2.Navigate(_portalUrl);
            StatusText.Text = "Signed in — subscribe below.";
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // A missing runtime gets its own message; any other failure reaches the general catch,
            // which shows the exception's text.
            ShowRuntimeFallback("WebView2 Runtime is not installed on this PC.");
        }
        catch (Exception ex)
        {
            ShowRuntimeFallback("Unable to open the in-app site: " + ex.Message);
        }
    }

    private void ShowRuntimeFallback(string message)
    {
        PortalWebView.Visibility = Visibility.Collapsed;
        RuntimeFallbackMessage.Text = message;
        RuntimeFallbackPanel.Visibility = Visibility.Visible;
        StatusText.Text = "Open in browser instead.";
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // CoreWebView2 stays null until initialization succeeds, so refresh does nothing
            // before that or after a failure.
            PortalWebView.CoreWebView2?.Reload();
        }
        catch
        {
            // Ignore refresh failures.
        }
    }

    private void OpenExternal_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With UseShellExecute set to true, the shell opens the address in the default
            // browser, which works even when the WebView failed.
            Process.Start(new ProcessStartInfo
            {
                FileName = _portalUrl,
                UseShellExecute = true
            });
        }
        catch
        {
            StatusText.Text = "Could not open the external browser.";
        }
    }
}
