namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

/// <summary>
/// Which line of the story a scene (or a shot, on its own) serves. The default, <see cref="Main"/>,
/// is the story as a whole, marked on no line; the other five are the story's lines in the order
/// they are told (<c>StoryLines.InOrder</c>).
/// </summary>
public enum StoryLine
{
    /// <summary>The story as a whole: what a scene serves until one of the five lines is chosen.</summary>
    Main,

    /// <summary>The first line: where things stand as the story opens.</summary>
    Opening,

    /// <summary>The second line: what goes wrong or stands in the way.</summary>
    Problem,

    /// <summary>The third line: the moment things change.</summary>
    Turn,

    /// <summary>The fourth line: what the change brings.</summary>
    Payoff,

    /// <summary>The fifth line: how things stand as the story closes.</summary>
    Ending,
}
