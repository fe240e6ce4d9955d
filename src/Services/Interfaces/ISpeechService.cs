/*
 * Speech contract for a voice kiosk: spoken output, listening with events for recognition and for
 * errors, voice settings, vocabulary hints, and parsing text into an intent.
 */
using System.Threading.Tasks;
using SalonCheckin.Models;
using SalonCheckin.Models.Settings;

namespace SalonCheckin.Services.Interfaces;

public interface ISpeechService
{
    bool IsSpeaking { get; }
    bool IsListening { get; }
    bool IsConfigured { get; }
    string LastError { get; }

    event EventHandler<string>? SpeechRecognized;
    event EventHandler<string>? SpeechRecognizing;
    event EventHandler? SpeechStarted;
    event EventHandler? SpeechCompleted;
    event EventHandler? ListeningStarted;
    event EventHandler? ListeningStopped;
    event EventHandler<string>? ErrorOccurred;

    event EventHandler? OnSpeechStart;
    event EventHandler? OnSpeechEnd;
    event EventHandler<string>? OnSpeechError;

    /// <summary>
    /// Speech can be stopped either through the token or through CancelSpeech.
    /// </summary>
    Task SpeakAsync(string text, CancellationToken cancellationToken = default);
    void CancelSpeech();
    void StartListening();
    void StopListening();
    void RestartListening();
    void ReportSpeechError(string reason);
    void ApplyVoiceSettings(VoiceSettings voice);
    /// <summary>
    /// Optional lists of service, technician and category names can be passed in, so spoken text is
    /// matched against the kiosk's own entries. All three lists may be left null.
    /// </summary>
    SpeechIntent ParseIntent(
        string text,
        IEnumerable<string>? serviceNames = null,
        IEnumerable<string>? technicianNames = null,
        IEnumerable<string>? categoryNames = null);

    /// <summary>Push service/category/tech display names into speech grammar for kiosk-targeted hotwords.</summary>
    void UpdateListeningVocabulary(IEnumerable<string> phrases);
}
