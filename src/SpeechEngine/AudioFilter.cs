/*
 * Classifies and reshapes 16-bit mono PCM frames and recognized text for the speech-to-text path.
 * Each frame is converted to short samples. IsHumanSpeech gates a frame on its peak, its
 * RMS-to-peak ratio and its zero-crossing rate. IsEcho correlates a frame with the reference last
 * stored by RememberTtsReference, and Filter applies a noise gate plus gain. On the text side,
 * ShouldAcceptRecognizedText drops blank, one-character, filler or symbol-only text, drops text
 * heard while the kiosk speaks unless the router calls it an interrupt, and drops text repeating
 * what was last spoken. The stored reference is the only shared state and is swapped under a lock.
 */
namespace SalonCheckin.SpeechEngine;

/// <summary>
/// Human-voice filtering for kiosk STT: VAD aggressiveness, TTS echo suppression, noise gate, gain boost.
/// </summary>
public static class AudioFilter
{
    /// <summary>
    /// Minimum RMS-to-peak ratio a frame needs when its RMS is below SpeechRmsThreshold.
    /// </summary>
    public const double VadThreshold = 0.3;
    /// <summary>
    /// Minimum share of heard words that must also appear in the last spoken text for IsTextEcho to
    /// report an echo.
    /// </summary>
    public const double EchoSensitivity = 0.4;

    /// <summary>
    /// A frame with RMS at or above this passes the energy check whatever its RMS-to-peak ratio.
    /// </summary>
    private const double SpeechRmsThreshold = 180;
    private const double EchoCorrelationThreshold = 0.88;

    private static readonly object Sync = new();
    /// <summary>
    /// Replaced as a whole array on each store and never written into, so a reader can copy the
    /// reference under the lock and use it outside.
    /// </summary>
    private static short[] _lastTtsReference = Array.Empty<short>();

    /// <summary>Call before playing TTS so echo suppression can compare the kiosk voice.</summary>
    public static void RememberTtsReference(byte[] pcm16MonoLittleEndian)
    {
        // Inputs under 4 bytes (two samples) are ignored and the previous reference is kept.
        if (pcm16MonoLittleEndian == null || pcm16MonoLittleEndian.Length < 4)
            return;
        lock (Sync)
            _lastTtsReference = ToSamples(pcm16MonoLittleEndian);
    }

    public static bool IsHumanSpeech(byte[] audioFrame)
    {
        if (audioFrame == null || audioFrame.Length < 4)
            return false;

        var samples = ToSamples(audioFrame);
        // Sixteen samples equals 32 bytes; shorter frames are never judged speech.
        if (samples.Length < 16)
            return false;

        // The cast to int keeps Math.Abs from throwing on short.MinValue.
        var peak = samples.Max(s => Math.Abs((int)s));
        if (peak < 40)
            return false;

        var rms = Rms(samples);
        var energyRatio = peak <= 0 ? 0 : rms / peak;
        // A frame is rejected only when both checks fail: RMS 100 with peak 500 gives ratio 0.2
        // and is rejected, while RMS 100 with peak 250 gives 0.4 and passes.
        if (rms < SpeechRmsThreshold && energyRatio < VadThreshold)
            return false;

        // The rate is crossings per sample, so a 320-sample frame passes with 4 to 143 crossings.
        var zcr = ZeroCrossingRate(samples);
        // Room hum is often very low ZCR; clipped noise very high ZCR.
        return zcr is > 0.01 and < 0.45;
    }

    public static bool IsEcho(byte[] audioFrame)
    {
        if (audioFrame == null || audioFrame.Length < 4)
            return false;
        // Echo is only tested while the kiosk is speaking or its speech is being ignored.
        if (!SpeechGuard.Instance.IsKioskSpeaking && !SpeechGuard.Instance.IgnoreKioskSpeech)
            return false;

        short[] reference;
        lock (Sync)
            reference = _lastTtsReference;
        if (reference.Length < 32)
            return false;

        var heard = ToSamples(audioFrame);
        // Compares both buffers from sample 0 with no lag search, over the shorter length.
        var correlation = NormalizedCorrelation(heard, reference);
        return correlation >= EchoCorrelationThreshold;
    }

    /// <summary>
    /// Per-frame gain control: suppresses residual noise and boosts quiet human speech.
    /// </summary>
    public static byte[] Filter(byte[] audioFrame)
    {
        // Null becomes an empty array; an empty array is returned as is.
        if (audioFrame == null || audioFrame.Length == 0)
            return audioFrame ?? Array.Empty<byte>();
        if (audioFrame.Length < 4)
            return audioFrame;

        var samples = ToSamples(audioFrame);
        var rms = Rms(samples);

        // Gain aims RMS near 2400: RMS 800 gives 3.0, RMS 4800 gives 0.5 clamped up to 0.85, and
        // RMS under 1 uses 1.8.
        var gain = rms < 1
            ? 1.8
            : Math.Clamp(2400.0 / Math.Max(rms, 1), 0.85, 3.0);

        var anyBoosted = false;
        for (var i = 0; i < samples.Length; i++)
        {
            var v = samples[i];
            var abs = Math.Abs((int)v);
            // Noise gate: samples with magnitude under 80 are cut to a quarter by integer
            // division, so -79 becomes -19.
            if (abs < 80)
            {
                samples[i] = (short)(v / 4);
                continue;
            }

            anyBoosted = true;
            var boosted = v * gain;
            samples[i] = (short)Math.Clamp(boosted, short.MinValue, short.MaxValue);
        }

        // When every sample was gated, the reduced samples get a second pass at gain of at least
        // 1.5; at gain 3.0 a gated 19 becomes 57.
        if (!anyBoosted)
        {
            // Still lift louder peaks after noise gate
            for (var i = 0; i < samples.Length; i++)
            {
                var v = samples[i];
                var boosted = v * Math.Max(gain, 1.5);
                samples[i] = (short)Math.Clamp(boosted, short.MinValue, short.MaxValue);
            }
        }

        // An odd trailing input byte is dropped by ToSamples, so the output can be one byte
        // shorter than the input.
        return ToBytes(samples);
    }

    /// <summary>Gate before routing recognized text (echo, noise, short utterances).</summary>
    public static bool ShouldAcceptRecognizedText(string text, string? lastSpoken, bool kioskIsSpeaking)
    {
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var trimmed = text.Trim();
        if (trimmed.Length < 2)
            return false;

        // Either the caller's flag or the guard's state counts as the kiosk speaking.
        if (kioskIsSpeaking || SpeechGuard.Instance.IsKioskSpeaking)
        {
            if (!SalonIntentRouter.Instance.IsInterruptCandidate(trimmed))
                return false;
        }

        if (IsNoiseUtterance(trimmed))
            return false;

        if (IsTextEcho(trimmed, lastSpoken))
            return false;

        return true;
    }

    public static bool IsTextEcho(string heard, string? lastSpoken)
    {
        if (string.IsNullOrWhiteSpace(heard) || string.IsNullOrWhiteSpace(lastSpoken))
            return false;

        var h = Normalize(heard);
        var s = Normalize(lastSpoken);
        // Texts under 3 characters after normalizing are never treated as echo.
        if (h.Length < 3 || s.Length < 3)
            return false;
        if (h == s)
            return true;

        // Kiosk heard its own TTS (allow short words / confirm tokens)
        if (h.Length >= 8 && (s.Contains(h, StringComparison.Ordinal) || h.Contains(s, StringComparison.Ordinal)))
            return true;

        var hWords = h.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sWords = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (hWords.Length == 0)
            return false;

        var spokenWords = new HashSet<string>(sWords, StringComparer.Ordinal);
        // Only words longer than 2 characters count as overlap, but the ratio divides by all heard
        // words. For example, heard "please say your name" against spoken "say your name now"
        // gives an overlap of 3 out of 4, or 0.75, which counts as echo.
        var overlap = hWords.Count(w => w.Length > 2 && spokenWords.Contains(w));
        var ratio = (double)overlap / hWords.Length;
        return ratio >= EchoSensitivity && overlap >= 2;
    }

    public static bool IsNoiseUtterance(string text)
    {
        var t = text.Trim().ToLowerInvariant();
        if (t.Length <= 1)
            return true;

        if (t is "uh" or "um" or "ah" or "er" or "mm" or "hmm" or "mhm")
            return true;

        // Text with no letter or digit, such as "...", counts as noise.
        return t.All(c => !char.IsLetterOrDigit(c));
    }

    /// <summary>
    /// Lowercases and keeps only letters, digits and spaces, so "Hi, Ann!" becomes "hi ann".
    /// </summary>
    private static string Normalize(string s) =>
        new string(s.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray()).Trim();

    private static short[] ToSamples(byte[] frame)
    {
        var count = frame.Length / 2;
        var samples = new short[count];
        Buffer.BlockCopy(frame, 0, samples, 0, count * 2);
        return samples;
    }

    private static byte[] ToBytes(short[] samples)
    {
        var bytes = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        return bytes;
    }

    private static double Rms(short[] samples)
    {
        double sum = 0;
        foreach (var s in samples)
            sum += (double)s * s;
        // Math.Max keeps an empty array from dividing by zero; its RMS is 0.
        return Math.Sqrt(sum / Math.Max(1, samples.Length));
    }

    private static double ZeroCrossingRate(short[] samples)
    {
        var crossings = 0;
        for (var i = 1; i < samples.Length; i++)
        {
            if (samples[i - 1] < 0 && samples[i] >= 0 || samples[i - 1] >= 0 && samples[i] < 0)
                crossings++;
        }

        // Divides by the sample count rather than the number of adjacent pairs.
        return (double)crossings / Math.Max(1, samples.Length);
    }

    private static double NormalizedCorrelation(short[] a, short[] b)
    {
        var n = Math.Min(a.Length, b.Length);
        if (n < 32)
            return 0;

        double sum = 0, sumA = 0, sumB = 0;
        for (var i = 0; i < n; i++)
        {
            double x = a[i];
            double y = b[i];
            sum += x * y;
            sumA += x * x;
            sumB += y * y;
        }

        var denom = Math.Sqrt(sumA * sumB);
        // Near-silent buffers yield 0 instead of dividing by almost nothing.
        return denom < 1e-6 ? 0 : sum / denom;
    }
}
