/*
 * Fixed English and Spanish phrase lists for speech handling: lead-ins that introduce a name,
 * filler words, and trailing honorifics or acknowledgements.
 */
namespace SalonCheckin.Models;

public static class SpeechLearningDefaults
{
    /// <summary>
    /// Longer phrases come before shorter ones they contain, e.g. "my name is" before "name is".
    /// </summary>
    public static IReadOnlyList<string> Prefixes { get; } =
    [
        "you can call me", "puedes llamarme", "my name is", "mi nombre es", "me llamo", "nombre es",
        "name is", "se llama", "este es", "this is", "call me", "yo soy", "i am", "i'm", "soy"
    ];

    public static IReadOnlyList<string> Fillers { get; } =
    [
        "uh", "um", "uhm", "ah", "mm", "eh", "em", "pues", "este", "bueno", "sí", "si",
        "o sea", "okay", "ok", "yeah", "well"
    ];

    public static IReadOnlyList<string> Trailing { get; } =
    [
        "señorita", "señora", "señor", "senorita", "senora", "senor", "mister", "miss",
        "ma'am", "maam", "speaking", "here", "right now", "okay", "ok", "yes", "yeah"
    ];
}
