using SalonCheckin.ViewModels;

namespace SalonCheckin.SpeechEngine;

public sealed partial class SpeechGuard
{
    private SpeechViewModel? _speech;

    /// <summary>A null argument keeps the earlier binding (prompts bind with no app).</summary>
    public void Bind(SpeechViewModel? speech, AppStateViewModel? app)
    {
        _speech = speech ?? _speech;
    }

    /// <summary>
    /// Speaks a kiosk line with the mic muted. Afterwards listening reopens, unless
    /// <paramref name="autoRestart"/> or <paramref name="clearMute"/> is false: then it stays shut
    /// until the caller calls <see cref="BeginListening"/>.
    /// </summary>
    public async Task SpeakAsync(SpeechViewModel speech, string text, bool autoRestart = true, bool clearMute = true)
    {
        var target = speech ?? _speech;
        if (target is null || string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        Bind(target, null);
        try
        {
            await target.SpeakAsync(text).ConfigureAwait(true);
        }
        finally
        {
            if (autoRestart && clearMute)
            {
                BeginListening();
            }
            else
            {
                StopListening();
            }
        }
    }
}
