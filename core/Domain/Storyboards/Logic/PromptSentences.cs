namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;

/// <summary>How the composers turn what the writer typed into the sentences of a prompt.</summary>
internal static class PromptSentences
{
    /// <summary>The writer's words as a sentence: a full stop added where they end without one.</summary>
    internal static string EndSentence(string words) =>
        words.EndsWith('.') || words.EndsWith('!') || words.EndsWith('?') ? words : words + ".";

    /// <summary>The field as a labelled sentence, such as "Mood: calm."; empty where the field is blank.</summary>
    internal static string Labelled(string label, string? text) =>
        string.IsNullOrWhiteSpace(text) ? "" : label + ": " + EndSentence(text.Trim());
}
