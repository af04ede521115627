using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

/// <summary>Reads storyboards.</summary>
public interface IStoryboardQueries
{
    /// <summary>The storyboard with the ID, or null where there is none.</summary>
    Task<Storyboard?> ByID(Guid id, CancellationToken token = default);

    /// <summary>Every storyboard kept.</summary>
    Task<IReadOnlyList<Storyboard>> All(CancellationToken token = default);

    /// <summary>The storyboard kept for a bin folder, if there is one.</summary>
    Task<Storyboard?> ByBinFolder(string binFolder, CancellationToken token = default);
}
