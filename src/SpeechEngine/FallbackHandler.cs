using SalonCheckin.Models;
using SalonCheckin.State;
using SalonCheckin.ViewModels;

namespace SalonCheckin.SpeechEngine;

/// <summary>
/// When routing fails, speak the default fallback prompt and resume listening.
/// </summary>
public sealed class FallbackHandler
{
    public static FallbackHandler Instance { get; } = new();

    private FallbackHandler() { }

    /// <summary>Speak the fallback prompt for the given language.</summary>
    public async Task<bool> HandleAsync(
        AppStateViewModel app,
        SpeechViewModel speech,
        string? lang = null)
    {
        SalonResponseEngine.Instance.EnsureLoaded();
        // Defaults to English when no language is given.
        var message = SalonResponseEngine.Instance.FallbackDefault(string.IsNullOrWhiteSpace(lang) ? "en" : lang);
        app.StatusMessage = message;
        app.RecordUserActivity();
        // Stops current speech first; failures while interrupting are ignored so the fallback
        // prompt is still spoken.
        try {
            speech.Interrupt();
        } catch {
        }
        // Clears any mute left by an earlier failure so that listening can resume after the
        // prompt.
        SpeechGuard.Instance.ForceClearMute();

        await SpeechGuard.Instance.SpeakAsync(speech, message, autoRestart: true).ConfigureAwait(true);
        return true;
    }
}
