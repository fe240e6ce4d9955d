/*
 * Holds three learned phrase lists: prefixes, fillers and trailing words.
 */
namespace SalonCheckin.Models;

public sealed class SpeechLearningStore
{
    public List<string> Prefixes { get; set; } = new();
    public List<string> Fillers { get; set; } = new();
    public List<string> Trailing { get; set; } = new();
}
