/*
 * Exposes the SpeechEngine speech guard under the NameDetection namespace and forwards every
 * member unchanged to that class's singleton. Listening state, muting around kiosk speech and echo
 * checks all live in that one instance, so callers of either class share the same state.
 */
using System.Threading.Tasks;
using SalonCheckin.SpeechEngine;
using SalonCheckin.ViewModels;

namespace SalonCheckin.NameDetection;

/// <summary>
/// Mute microphone while the kiosk is speaking so TTS is not captured as the guest name.
/// </summary>
public sealed class SpeechGuard
{
    public static SpeechGuard Instance { get; } = new();

    /// <summary>
    /// The private constructor leaves Instance as the only object.
    /// </summary>
    private SpeechGuard()
    {
    }

    public bool IsListening => SalonCheckin.SpeechEngine.SpeechGuard.Instance.IsListening;

    public bool IgnoreKioskSpeech => SalonCheckin.SpeechEngine.SpeechGuard.Instance.IgnoreKioskSpeech;

    /// <summary>
    /// Binds with null as the engine guard's second argument.
    /// </summary>
    public void Bind(SpeechViewModel speech) => SalonCheckin.SpeechEngine.SpeechGuard.Instance.Bind(speech, null);

    public void BeginListening() => SalonCheckin.SpeechEngine.SpeechGuard.Instance.BeginListening();

    public void StopListening() => SalonCheckin.SpeechEngine.SpeechGuard.Instance.StopListening();

    public void BeginMuteForSpeech() => SalonCheckin.SpeechEngine.SpeechGuard.Instance.BeginMuteForSpeech();

    public void EndMuteForSpeech() => SalonCheckin.SpeechEngine.SpeechGuard.Instance.EndMuteForSpeech();

    public void ForceClearMute() => SalonCheckin.SpeechEngine.SpeechGuard.Instance.ForceClearMute();

    /// <summary>
    /// The spoken line and the resumeListening flag, which defaults to true, are passed through as
    /// given.
    /// </summary>
    public Task SpeakAsync(SpeechViewModel speech, string line, bool resumeListening = true) =>
        SalonCheckin.SpeechEngine.SpeechGuard.Instance.SpeakAsync(speech, line, resumeListening);

    public static bool LooksLikeEcho(string heard, string? lastSpoken) =>
        SalonCheckin.SpeechEngine.SpeechGuard.LooksLikeEcho(heard, lastSpoken);
}
