/*
 * Removes spoken lead-ins such as "my name is" from NamePage.FullName, Session.NameInput and
 * Session.Customer.Name. Start subscribes to AppStateViewModel and its NamePage. FullName edits in
 * name-capture states run ApplyToNamePage, and entering InputName or CustomerLookup runs
 * ApplyToSessionAndPage. The static Sanitize and IsValidPersonName are also used by
 * NamePhoneLiveUpdater.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using SalonCheckin.NameDetection;
using SalonCheckin.State;
using SalonCheckin.ViewModels;

namespace SalonCheckin.VoiceSanitizer;

/// <summary>
/// Central name cleanup so NamePage and the session never show sentence prefixes.
///
/// Subscription strategy (the _applying flag prevents re-entrant updates):
/// - NamePage.PropertyChanged: FullName only, while CurrentState is Greeting/Listening/RouteChoice/
///   InputName/CustomerLookup → strip a spoken prefix from NamePage.
/// - AppState.PropertyChanged: CurrentState only (enter InputName/CustomerLookup) → sync NamePage + Session.
/// </summary>
public sealed class NameSanitizer
{
    public static NameSanitizer Instance { get; } = new();

    /// <summary>
    /// A prefix matches only as whole leading words, either equal to the text or followed by a
    /// space. So "name" matches "name Ana" but not "nameless", and "soy" matches "soy Ana" but not
    /// "soya".
    /// </summary>
    public static readonly string[] Prefixes =
    {
        "check in by name",
        "check-in by name",
        "check in under",
        "check-in under",
        "check in for",
        "check-in for",
        "you can call me",
        "my name is",
        "mi nombre es",
        "me llamo",
        "my name",
        "name is",
        "this is",
        "este es",
        "call me",
        "i am",
        "i'm",
        "yo soy",
        "soy",
        "name",
    };

    /// <summary>
    /// Matched case-insensitively against the whole sanitized string, so "Guest" is rejected but
    /// "Guest Smith" is not.
    /// </summary>
    private static readonly HashSet<string> BlockedNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "guest", "unknown", "customer", "user", "test",
        "phone", "mobile", "qr", "qr code", "check in", "check-in",
        "yes", "no", "okay", "ok", "hello", "hi", "hey", "please", "thanks", "thank you",
        "continue", "by name", "by phone", "scan", "birthday",
    };

    private AppStateViewModel? _app;
    private bool _started;
    /// <summary>
    /// True while this class writes names, so the PropertyChanged events raised by its own SetName
    /// calls are ignored.
    /// </summary>
    private bool _applying;

    private NameSanitizer()
    {
    }

    public void Start(IServiceProvider services)
    {
        if (_started)
            return;

        _app = services.GetService<AppStateViewModel>();
        if (_app == null)
            return;

        _started = true;
        _app.PropertyChanged += OnAppPropertyChanged;
        _app.NamePage.PropertyChanged += OnNamePagePropertyChanged;
    }

    public void Stop()
    {
        if (!_started)
            return;
        _started = false;
        if (_app != null)
        {
            _app.PropertyChanged -= OnAppPropertyChanged;
            _app.NamePage.PropertyChanged -= OnNamePagePropertyChanged;
        }

        _app = null;
    }

    /// <summary>Strips spoken prefixes via NameExtractor.</summary>
    public static string Sanitize(string? raw) => NameExtractor.Extract(raw);

    /// <summary>
    /// Strict bar for a person name: at least 2 characters with a letter, no digits, not a blocked
    /// word, and never a sentence-like remainder.
    /// </summary>
    public static bool IsValidPersonName(string? raw)
    {
        // Example: "A1" passes the length and letter checks but fails the digit check. "Hello"
        // fails as a blocked word.
        var t = Sanitize(raw);
        if (t.Length < 2)
            return false;
        if (!t.Any(char.IsLetter))
            return false;
        if (t.Any(char.IsDigit))
            return false;
        if (BlockedNames.Contains(t))
            return false;
        // Reject transcripts that still look like instructions.
        if (NameExtractor.LooksLikeKioskPrompt(raw) || NameExtractor.LooksLikeKioskPrompt(t))
            return false;

        var parts = t.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 1 && parts[0].Length < 2)
            return false;

        return true;
    }

    private void OnNamePagePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_applying || _app == null)
            return;
        // A null or empty property name signals that all properties changed, so it is handled like
        // a FullName change.
        if (e.PropertyName is not (nameof(NameInputViewModel.FullName) or null or ""))
            return;
        switch (_app.CurrentState)
        {
            case AppState.Greeting:
            case AppState.Listening:
            case AppState.RouteChoice:
            case AppState.InputName:
            case AppState.CustomerLookup:
                ApplyToNamePage();
                break;
            default:
                return;
        }
    }

    private void OnAppPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_applying || _app == null)
            return;
        if (e.PropertyName is not (nameof(AppStateViewModel.CurrentState) or null or ""))
            return;
        if (_app.CurrentState is AppState.InputName or AppState.CustomerLookup)
            ApplyToSessionAndPage();
    }

    private void ApplyToNamePage()
    {
        var app = _app;
        if (app == null)
            return;

        var raw = app.NamePage.FullName;
        if (string.IsNullOrWhiteSpace(raw))
            return;

        // When the extraction is unusable, the field is cleared only if the raw text starts with a
        // lead-in or reads as a kiosk prompt. Other free text the guest typed is left alone.
        if (NameExtractor.LooksLikeKioskPrompt(raw) || !NameExtractor.IsUsable(NameExtractor.Extract(raw)))
        {
            if (LooksLikeSpokenPrefixUtterance(raw) || NameExtractor.LooksLikeKioskPrompt(raw))
            {
                _applying = true;
                try { app.NamePage.SetName(string.Empty); }
                finally { _applying = false; }
            }

            return;
        }

        var lower = raw.Trim().ToLowerInvariant();
        var hasPrefix = false;
        foreach (var p in Prefixes)
        {
            if (lower.Equals(p, StringComparison.Ordinal) || lower.StartsWith(p + " ", StringComparison.Ordinal))
            {
                hasPrefix = true;
                break;
            }
        }

        // Text with no lead-in is never rewritten, so a plainly typed name keeps its casing and
        // spacing.
        if (!hasPrefix)
            return;

        var cleaned = Sanitize(raw);
        _applying = true;
        try
        {
            // A lead-in followed by something that fails the strict check, such as "my name is
            // ok", leaves the field empty.
            app.NamePage.SetName(IsValidPersonName(cleaned) ? cleaned : string.Empty);
        }
        finally
        {
            _applying = false;
        }
    }

    private void ApplyToSessionAndPage()
    {
        var app = _app;
        if (app == null)
            return;

        var disp = Application.Current?.Dispatcher;
        if (disp == null)
        {
            // With no Application dispatcher, the update runs directly on the calling thread.
            ApplySessionUnlocked(app);
            return;
        }

        if (disp.CheckAccess())
            ApplySessionUnlocked(app);
        else
            disp.Invoke(() => ApplySessionUnlocked(app), System.Windows.Threading.DispatcherPriority.Send);
    }

    private void ApplySessionUnlocked(AppStateViewModel app)
    {
        _applying = true;
        try
        {
            if (!string.IsNullOrWhiteSpace(app.Session.NameInput))
            {
                var clean = Sanitize(app.Session.NameInput);
                // NameInput is kept only when it is both a valid person name and usable to the
                // extractor; otherwise it becomes empty.
                app.Session.NameInput = IsValidPersonName(clean) && NameExtractor.IsUsable(clean) ? clean : string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(app.NamePage.FullName))
            {
                var clean = Sanitize(app.NamePage.FullName);
                if (IsValidPersonName(clean))
                {
                    // SetName is called only when the cleaned text differs, so an already-clean
                    // name raises no extra change.
                    if (!string.Equals(app.NamePage.FullName, clean, StringComparison.Ordinal))
                        app.NamePage.SetName(clean);
                }
                else if (LooksLikeSpokenPrefixUtterance(app.NamePage.FullName))
                {
                    app.NamePage.SetName(string.Empty);
                }
            }

            if (app.Session.Customer != null && !string.IsNullOrWhiteSpace(app.Session.Customer.Name))
            {
                var clean = Sanitize(app.Session.Customer.Name);
                // A customer name is changed only when it starts with a lead-in. It is replaced by
                // the cleaned name if that passes, and by "Guest" otherwise.
                if (LooksLikeSpokenPrefixUtterance(app.Session.Customer.Name) && IsValidPersonName(clean)
                    && !string.Equals(app.Session.Customer.Name, clean, StringComparison.Ordinal))
                {
                    app.Session.Customer.Name = clean;
                }
                else if (LooksLikeSpokenPrefixUtterance(app.Session.Customer.Name) && !IsValidPersonName(clean))
                {
                    app.Session.Customer.Name = "Guest";
                }
            }
        }
        finally
        {
            _applying = false;
        }
    }

    /// <summary>
    /// Example: "This is Ana" lowercases to "this is ana", which starts with "this is ", so it
    /// returns true.
    /// </summary>
    private static bool LooksLikeSpokenPrefixUtterance(string value)
    {
        var lower = value.Trim().ToLowerInvariant();
        foreach (var p in Prefixes)
        {
            if (lower.StartsWith(p + " ", StringComparison.Ordinal) || lower.Equals(p, StringComparison.Ordinal))
                return true;
        }

        return false;
    }
}
