// Plain stand-in for the Microsoft Cognitive Services Speech SDK (namespaces
// Microsoft.CognitiveServices.Speech and .Audio). No cloud or microphone here: the recognizer
// starts and stops at once and raises its events only for text handed to Hear; the synthesizer
// completes every prompt at once. Only the members the program calls exist.
namespace Microsoft.CognitiveServices.Speech.Audio
{
    public sealed class AudioConfig
    {
        private AudioConfig() { }

        public static AudioConfig FromDefaultSpeakerOutput() => new();
        public static AudioConfig FromDefaultMicrophoneInput() => new();
    }
}

namespace Microsoft.CognitiveServices.Speech
{
    using Microsoft.CognitiveServices.Speech.Audio;

    public enum PropertyId
    {
        SpeechServiceConnection_InitialSilenceTimeoutMs,
        SpeechServiceConnection_EndSilenceTimeoutMs,
    }

    public enum ResultReason
    {
        NoMatch,
        Canceled,
        RecognizingSpeech,
        RecognizedSpeech,
        SynthesizingAudioCompleted,
    }

    public enum CancellationReason
    {
        Error,
        EndOfStream,
    }

    public sealed class SpeechConfig
    {
        private readonly Dictionary<string, string> _properties = new();

        private SpeechConfig() { }

        public string SpeechSynthesisVoiceName { get; set; } = string.Empty;
        public string SpeechSynthesisLanguage { get; set; } = string.Empty;
        public string SpeechRecognitionLanguage { get; set; } = string.Empty;

        /// <summary>
        /// Key and region are ignored and no connection is made.
        /// </summary>
        public static SpeechConfig FromSubscription(string subscriptionKey, string region) => new();

        public void SetProperty(string name, string value) => _properties[name] = value;
        public void SetProperty(PropertyId id, string value) => _properties[id.ToString()] = value;
    }

    public sealed class SpeechSynthesisResult(ResultReason reason)
    {
        public ResultReason Reason { get; } = reason;
    }

    public sealed class SpeechSynthesisCancellationDetails
    {
        private SpeechSynthesisCancellationDetails() { }

        public CancellationReason Reason { get; } = CancellationReason.Error;
        public string ErrorCode { get; } = string.Empty;
        public string ErrorDetails { get; } = string.Empty;

        /// <summary>
        /// Always reports Error with an empty code and details, whereas the SDK reads the
        /// cancellation from the given result.
        /// </summary>
        public static SpeechSynthesisCancellationDetails FromResult(SpeechSynthesisResult result) => new();
    }

    public sealed class SpeechSynthesizer : IDisposable
    {
        public SpeechSynthesizer(SpeechConfig config, AudioConfig audioConfig) { }

        /// <summary>
        /// Completes at once with SynthesizingAudioCompleted and plays nothing, whereas the SDK
        /// synthesizes the text and plays it through the given audio output.
        /// </summary>
        public Task<SpeechSynthesisResult> SpeakTextAsync(string text) =>
            Task.FromResult(new SpeechSynthesisResult(ResultReason.SynthesizingAudioCompleted));

        public Task StopSpeakingAsync() => Task.CompletedTask;

        public void Dispose() { }
    }

    public sealed class SpeechRecognitionResult(ResultReason reason, string text)
    {
        public ResultReason Reason { get; } = reason;
        public string Text { get; } = text;
    }

    public class SpeechRecognitionEventArgs(SpeechRecognitionResult result) : EventArgs
    {
        public SpeechRecognitionResult Result { get; } = result;
    }

    public sealed class SpeechRecognitionCanceledEventArgs(
        CancellationReason reason, string errorCode, string errorDetails)
        : SpeechRecognitionEventArgs(new SpeechRecognitionResult(ResultReason.Canceled, string.Empty))
    {
        public CancellationReason Reason { get; } = reason;
        public string ErrorCode { get; } = errorCode;
        public string ErrorDetails { get; } = errorDetails;
    }

    public sealed class SessionEventArgs : EventArgs;

    public sealed class SpeechRecognizer : IDisposable
    {
        public SpeechRecognizer(SpeechConfig config, AudioConfig audioConfig) => LastCreated = this;

        /// <summary>The recognizer made most recently, so a test can hand it speech.</summary>
        public static SpeechRecognizer? LastCreated { get; private set; }

        public event EventHandler<SpeechRecognitionEventArgs>? Recognizing;
        public event EventHandler<SpeechRecognitionEventArgs>? Recognized;
#pragma warning disable CS0067 // no cloud session here, so it is never canceled or stopped from outside
        public event EventHandler<SpeechRecognitionCanceledEventArgs>? Canceled;
        public event EventHandler<SessionEventArgs>? SessionStopped;
#pragma warning restore CS0067

        /// <summary>
        /// Returns at once and never listens; recognition events come only from Hear, which the SDK
        /// doesn't have.
        /// </summary>
        public Task StartContinuousRecognitionAsync() => Task.CompletedTask;
        public Task StopContinuousRecognitionAsync() => Task.CompletedTask;

        /// <summary>Raises the hypothesis and then the final result for the given text.</summary>
        public void Hear(string text)
        {
            Recognizing?.Invoke(this, new SpeechRecognitionEventArgs(new SpeechRecognitionResult(ResultReason.RecognizingSpeech, text)));
            Recognized?.Invoke(this, new SpeechRecognitionEventArgs(new SpeechRecognitionResult(ResultReason.RecognizedSpeech, text)));
        }

        public void Dispose() { }
    }

    public sealed class PhraseListGrammar
    {
        private readonly List<string> _phrases = [];

        private PhraseListGrammar() { }

        public static PhraseListGrammar FromRecognizer(SpeechRecognizer recognizer) => new();

        public void Clear() => _phrases.Clear();
        public void AddPhrase(string text) => _phrases.Add(text);
    }
}
