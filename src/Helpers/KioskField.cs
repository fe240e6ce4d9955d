/*
 * Attached properties let a kiosk text box carry a prompt and a secret/reveal mode, and two
 * helpers turn them into display text. ResolvePrompt prefers an explicit Prompt and otherwise maps
 * the box's string Tag to a fixed question. MaskedPreview returns the box text unchanged, or one
 * bullet per character while IsSecret is on and Reveal is off.
 */
using System.Windows;
using System.Windows.Controls;

namespace SalonCheckin.Helpers
{
    /// <summary>Attached props for beautified kiosk inputs (prompt, masking).</summary>
    public static class KioskField
    {
        /// <summary>
        /// The default is an empty string, which ResolvePrompt treats the same as having no prompt.
        /// </summary>
        public static readonly DependencyProperty PromptProperty =
            DependencyProperty.RegisterAttached(
                "Prompt",
                typeof(string),
                typeof(KioskField),
                new PropertyMetadata(string.Empty));

        /// <summary>Mask typed characters (● per character).</summary>
        public static readonly DependencyProperty IsSecretProperty =
            DependencyProperty.RegisterAttached(
                "IsSecret",
                typeof(bool),
                typeof(KioskField),
                new PropertyMetadata(false));

        /// <summary>When true, show plain text even if IsSecret is on (Reveal toggle).</summary>
        public static readonly DependencyProperty RevealProperty =
            DependencyProperty.RegisterAttached(
                "Reveal",
                typeof(bool),
                typeof(KioskField),
                new PropertyMetadata(false));

        public static void SetPrompt(DependencyObject element, string? value)
            => element.SetValue(PromptProperty, value);

        public static string? GetPrompt(DependencyObject element)
            => (string?)element.GetValue(PromptProperty);

        public static void SetIsSecret(DependencyObject element, bool value)
            => element.SetValue(IsSecretProperty, value);

        public static bool GetIsSecret(DependencyObject element)
            => (bool)element.GetValue(IsSecretProperty);

        public static void SetReveal(DependencyObject element, bool value)
            => element.SetValue(RevealProperty, value);

        public static bool GetReveal(DependencyObject element)
            => (bool)element.GetValue(RevealProperty);

        /// <summary>Prompt for a field: the attached Prompt, else one chosen by Tag.</summary>
        public static string ResolvePrompt(TextBox? box)
        {
            if (box == null) return string.Empty;

            var attached = GetPrompt(box);
            // A whitespace-only Prompt is ignored and falls through to the Tag lookup; a prompt
            // that is set is returned trimmed.
            if (!string.IsNullOrWhiteSpace(attached))
                return attached.Trim();

            // Tag must match one of these exact lowercase strings; any other value, a non-string
            // Tag or null falls back to the generic prompt.
            return (box.Tag as string) switch
            {
                "name"   => "Please enter your salon name:",
                "number" => "Please enter the number:",
                "text"   => "Please enter this field:",
                _        => "Please enter:",
            };
        }

        /// <summary>Text shown in the field when IsSecret (● per character).</summary>
        public static string MaskedPreview(TextBox? box)
        {
            if (box == null) return string.Empty;
            var raw = box.Text ?? string.Empty;
            // Example: Text "1234" with IsSecret on and Reveal off gives four bullets, and turning
            // Reveal on returns "1234"; Reveal has no effect while IsSecret is off.
            if (!GetIsSecret(box) || GetReveal(box))
                return raw;
            return raw.Length == 0 ? string.Empty : new string('●', raw.Length);
        }
    }
}
