namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;

/// <summary>
/// The blank Video Planner worksheet: the questions a presentation is planned from, for a
/// brainstorming chat to fill in and a producer to copy back into the brief and the storyboard.
/// </summary>
public static class VideoPlannerWorksheet
{
    public const string Template =
        """
        # Video Planner worksheet

        Fill in every answer below. Keep each answer short and concrete; leave "?" where it is not decided yet.

        ## The brief
        - Prospect: ?
        - Purpose (what the video should do for this prospect): ?
        - Audience (who watches it): ?
        - Hook (the first seconds): ?
        - Running time (seconds): ?
        - Due date: ?

        ## The story
        The five lines the story runs on, one sentence each:
        1. ?
        2. ?
        3. ?
        4. ?
        5. ?

        ## Scenes
        | # | Title | Line | Picture | People | Place | Gesture |
        |---|-------|------|---------|--------|-------|---------|
        | 1 | ? | ? | ? | ? | ? | ? |

        ## Characters
        - Name: ? | Look: ? | Outfits: ?

        ## Props
        - Name: ? | What it is: ? | Look: ?

        ## Locations
        - Name: ? | Lighting: ? | Mood: ?

        ## House style
        - Style: ?
        - Colours: ?
        - Never: ?
        """;
}
