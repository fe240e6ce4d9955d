namespace SalonCheckin.SpeechEngine;

/// <summary>
/// Keeps the kiosk from hearing itself: while a kiosk line plays (or a flow holds the mic shut)
/// recognized text is ignored; listening reopens when the line ends or a flow asks for it.
/// </summary>
public sealed partial class SpeechGuard
{
    public static SpeechGuard Instance { get; } = new();

    private readonly object _sync = new();
    // Nested mutes: a flow may hold one around a step in which prompts add their own.
    private int _speakingDepth;
    private bool _held;

    private SpeechGuard()
    {
    }

    /// <summary>True while a kiosk line is playing or a flow has muted the mic for one.</summary>
    public bool IsKioskSpeaking
    {
        get { lock (_sync) return _speakingDepth > 0; }
    }

    /// <summary>True while guest speech must be ignored: the kiosk is speaking or listening is shut.</summary>
    public bool IgnoreKioskSpeech
    {
        get { lock (_sync) return _speakingDepth > 0 || _held; }
    }

    public bool IsListening => !IgnoreKioskSpeech;

    public void BeginListening()
    {
        lock (_sync) _held = false;
    }

    /// <summary>Shuts listening until <see cref="BeginListening"/>; the recognizer itself keeps running.</summary>
    public void StopListening()
    {
        lock (_sync) _held = true;
    }

    public void BeginMuteForSpeech()
    {
        lock (_sync) _speakingDepth++;
    }

    public void EndMuteForSpeech()
    {
        lock (_sync) _speakingDepth = Math.Max(0, _speakingDepth - 1);
    }

    /// <summary>Mutes for a kiosk prompt and keeps listening shut until it is reopened after the prompt.</summary>
    public void PauseDuringKioskSpeech()
    {
        lock (_sync)
        {
            _speakingDepth++;
            _held = true;
        }
    }

    /// <summary>Drops every mute, including one left behind by a cut-off or failed prompt.</summary>
    public void ForceClearMute()
    {
        lock (_sync)
        {
            _speakingDepth = 0;
            _held = false;
        }
    }

    public static bool LooksLikeEcho(string heard, string? lastSpoken) => AudioFilter.IsTextEcho(heard, lastSpoken);
}
