using TELTATRO.Data.Core;

namespace TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;

/// <summary>
/// One prospect's video: who it is for, what it should do, where its files are and the storyboard
/// it is planned on.
/// </summary>
public sealed class Presentation : PersistableEntityMinimal
{
    /// <summary>The short name people call it by, given by the store when it is first saved.</summary>
    public string FriendlyID { get; set; } = "";

    /// <summary>The name of its bin folder, given by the store when it is first saved.</summary>
    public string FolderName { get; set; } = "";

    public string Prospect { get; set; } = "";

    public string Purpose { get; set; } = "";

    /// <summary>Who the video is for.</summary>
    public string Audience { get; set; } = "";

    /// <summary>The question or line the video opens with.</summary>
    public string Hook { get; set; } = "";

    /// <summary>How long the video should run, in seconds; null where no length is set.</summary>
    public double? TargetSeconds { get; set; }

    public PresentationStatus Status { get; set; }

    /// <summary>The full path of its media folder on this computer, or null where none is chosen.</summary>
    public string? ContentRootPath { get; set; }

    public DateOnly? DueDate { get; set; }

    /// <summary>The storyboard the video is planned on.</summary>
    public Guid StoryboardID { get; set; }

    /// <summary>The steps of making the video; empty until somebody changes one.</summary>
    public List<PresentationStep> Steps { get; set; } = [];

    public DateTimeOffset DateCreated { get; set; }

    public DateTimeOffset DateUpdated { get; set; }

    public string UpdatedBy { get; set; } = "";
}

/// <summary>Where a presentation stands with its prospect.</summary>
public enum PresentationStatus
{
    Drafting,
    InProduction,
    Sent,
    Won,
    Lost,
}

/// <summary>One step of making the video, ticked off when it is done.</summary>
public sealed class PresentationStep : PersistableEntityMinimal
{
    public string Title { get; set; } = "";

    public string? Purpose { get; set; }

    public string DoneWhen { get; set; } = "";

    public string Note { get; set; } = "";

    public bool IsDone { get; set; }

    public DateOnly? DoneDate { get; set; }
}
