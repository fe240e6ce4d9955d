/*
 * An on-screen keyboard that edits one TextBox at a time. ShowFor binds the pad to a box, chooses
 * the letter or number layout from the box's Tag, and selects the box's text. Key, space, clear
 * and backspace handlers all end in SetText, which rewrites the whole Text, moves the caret to the
 * end and pushes the value to the binding. While the pad is shown it listens for changes to
 * KioskField.RevealProperty on the box, so the masked preview stays current. HidePad and the next
 * ShowFor remove that listener.
 */
#nullable enable
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using SalonCheckin.Helpers;

namespace SalonCheckin.Views.Controls;

public partial class RegisterTouchKeyboard : UserControl
{
    private static readonly SolidColorBrush ShiftActiveBrush = CreateBrush("#D8F0EA");
    private static readonly SolidColorBrush ShiftIdleBrush = CreateBrush("#F7FAF9");

    /// <summary>
    /// The box being edited; it is null while the pad is hidden, and every edit path returns early
    /// in that case.
    /// </summary>
    private TextBox? _target;
    /// <summary>
    /// Set by ShowFor so that the first typed key replaces the existing text; any edit clears it.
    /// </summary>
    private bool _replaceNext;
    private bool _capsLock;
    /// <summary>
    /// Uppercases only the next letter; when caps lock is also set, caps lock takes precedence.
    /// </summary>
    private bool _shiftOnce;
    private DependencyPropertyDescriptor? _revealDescriptor;

    public RegisterTouchKeyboard()
    {
        InitializeComponent();
        // Keep the pad from taking keyboard focus away from the field being edited.
        Focusable = false;
        IsTabStop = false;
    }

    /// <summary>True for fields that take a soft keyboard: name, text and number.</summary>
    public static bool Supports(TextBox box) =>
        box.Tag is string kind && kind is "name" or "text" or "number";

    /// <summary>True when <paramref name="element"/> is the pad or inside it.</summary>
    public bool Contains(DependencyObject element)
    {
        DependencyObject? current = element;
        // Only visual parents are followed, up to the root; the method returns true as soon as
        // this control is reached.
        while (current is not null)
        {
            if (ReferenceEquals(current, this)) return true;
            current = VisualTreeHelper.GetParent(current);
        }

        return false;
    }

    public void ShowFor(TextBox box)
    {
        // This call must come before _target is replaced, because the detach step unhooks the
        // listener from the old _target.
        DetachSecretWatch();

        _target = box;
        _replaceNext = true;
        _capsLock = false;
        _shiftOnce = false;
        UpdateShiftVisual();

        // The constant pattern matches only when Tag is the string "number"; any other field uses
        // the letter pad.
        bool numeric = box.Tag is "number";
        LetterPad.Visibility = numeric ? Visibility.Collapsed : Visibility.Visible;
        NumberPad.Visibility = numeric ? Visibility.Visible : Visibility.Collapsed;

        // The digit row is only shown for free text fields.
        if (DigitRow is not null)
            DigitRow.Visibility = box.Tag is "text" ? Visibility.Visible : Visibility.Collapsed;

        PromptText.Text = KioskField.ResolvePrompt(box);
        PreviewText.Text = KioskField.MaskedPreview(box);
        AttachSecretWatch(box);

        Visibility = Visibility.Visible;
        // Selecting all the text matches _replaceNext, so the user sees that the first key will
        // overwrite it.
        box.SelectAll();
    }

    public void HidePad()
    {
        // The early return makes repeated calls harmless, and leaves the state alone while the pad
        // is already hidden.
        if (Visibility != Visibility.Visible) return;

        DetachSecretWatch();
        Visibility = Visibility.Collapsed;
        _target = null;
        _capsLock = false;
        _shiftOnce = false;
        UpdateShiftVisual();
    }

    void OnKey(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string key })
            Append(key);
    }

    void OnSpace(object sender, RoutedEventArgs e) => Append(" ");

    void OnShift(object sender, RoutedEventArgs e)
    {
        // off -> one letter -> caps lock -> off
        if (_capsLock)
        {
            _capsLock = false;
            _shiftOnce = false;
        }
        else if (_shiftOnce)
        {
            _capsLock = true;
            _shiftOnce = false;
        }
        else
        {
            _shiftOnce = true;
        }

        UpdateShiftVisual();
    }

    void OnClear(object sender, RoutedEventArgs e)
    {
        // Clear cancels pending replacement, so the next key appends to the now-empty text.
        _replaceNext = false;
        SetText(string.Empty);
    }

    void OnBackspace(object sender, RoutedEventArgs e)
    {
        if (_target is null) return;

        // Backspace edits the current text instead of replacing it. For example, "Ann" becomes
        // "An", and an empty field stays unchanged.
        _replaceNext = false;
        string current = _target.Text ?? string.Empty;
        if (current.Length == 0) return;

        SetText(current[..^1]);
    }

    void OnDone(object sender, RoutedEventArgs e)
    {
        // Focus is cleared first so the edited field loses focus before the pad disappears.
        Keyboard.ClearFocus();
        HidePad();
    }

    private void Append(string key)
    {
        if (_target is null) return;

        // The first tap after the pad opens replaces the field's current text.
        string baseText = _replaceNext ? string.Empty : (_target.Text ?? string.Empty);
        _replaceNext = false;

        // Only single letters get casing rules; digits and multi-character keys are appended
        // unchanged.
        if (key.Length == 1 && char.IsLetter(key[0]))
        {
            if (_capsLock || _shiftOnce)
            {
                key = key.ToUpperInvariant();
                // One-shot shift switches itself off after one letter; caps lock stays on.
                if (_shiftOnce && !_capsLock)
                {
                    _shiftOnce = false;
                    UpdateShiftVisual();
                }
            }
            else
            {
                // Without shift, a letter is capitalized at the start of the text or after
                // whitespace. For example, "mary " plus j gives "mary J", and "mary J" plus O
                // gives "mary Jo". After a replacement the base is empty, so the first letter is
                // capitalized.
                key = baseText.Length == 0 || char.IsWhiteSpace(baseText[^1])
                    ? key.ToUpperInvariant()
                    : key.ToLowerInvariant();
            }
        }

        SetText(baseText + key);
    }

    private void SetText(string value)
    {
        if (_target is null) return;

        _target.Text = value;
        _target.CaretIndex = value.Length;
        // TextBox.Text bindings update on LostFocus by default, and the pad never takes focus, so
        // the source is pushed explicitly.
        _target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        PreviewText.Text = KioskField.MaskedPreview(_target);
    }

    private void UpdateShiftVisual()
    {
        if (ShiftKey is null) return;

        bool active = _capsLock || _shiftOnce;
        ShiftKey.Content = _capsLock ? "⇪" : "⇧"; // ⇪ caps lock / ⇧ shift
        ShiftKey.Background = active ? ShiftActiveBrush : ShiftIdleBrush;
        ShiftKey.FontWeight = active ? FontWeights.Bold : FontWeights.SemiBold;
    }

    private void AttachSecretWatch(TextBox box)
    {
        // The value-changed callback is attached to this specific box, and the same box must be
        // passed when removing it.
        _revealDescriptor = DependencyPropertyDescriptor.FromProperty(KioskField.RevealProperty, typeof(TextBox));
        _revealDescriptor?.AddValueChanged(box, OnSecretChanged);
    }

    private void DetachSecretWatch()
    {
        // The listener is removed from _target, the box it was added to in ShowFor.
        if (_target is not null && _revealDescriptor is not null)
            _revealDescriptor.RemoveValueChanged(_target, OnSecretChanged);

        _revealDescriptor = null;
    }

    private void OnSecretChanged(object? sender, EventArgs e)
    {
        if (_target is not null) PreviewText.Text = KioskField.MaskedPreview(_target);
    }

    private static SolidColorBrush CreateBrush(string hex)
    {
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        // Freezing makes these static brushes shareable across every instance of the pad.
        brush.Freeze();
        return brush;
    }
}
