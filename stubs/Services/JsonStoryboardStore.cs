// Stand-in for the host's storyboard store: storyboards, their keyframes inside them, kept as JSON
// files in the data folder and handed out as fresh copies.
using System.Text.Json;
using Microsoft.Extensions.Options;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.Stubs.Services;

/// <summary>The storyboards, one JSON file each.</summary>
public sealed class JsonStoryboardStore : IStoryboardQueries, IStoryboardCommands
{
    private readonly JsonRecords<Storyboard> _records;
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();

    public JsonStoryboardStore(IOptions<HostDataOptions> options, TimeProvider time)
    {
        _records = new JsonRecords<Storyboard>(options.Value.DataFolder, "storyboards");
        _time = time;
    }

    public Task<Storyboard?> ByID(Guid id, CancellationToken token = default) =>
        Task.FromResult(_records.ByID(id));

    public Task<IReadOnlyList<Storyboard>> All(CancellationToken token = default) =>
        Task.FromResult<IReadOnlyList<Storyboard>>(_records.All());

    public Task<Storyboard?> ByBinFolder(string binFolder, CancellationToken token = default) =>
        Task.FromResult(_records.All().FirstOrDefault(storyboard =>
            string.Equals(storyboard.BinFolder, binFolder, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Writes the storyboard, unless it was saved elsewhere since this copy was read. A new
    /// storyboard gets the next friendly ID, a character without one its name, and the keyframes
    /// their places counted from 1.
    /// </summary>
    public Task<Storyboard> Save(Storyboard storyboard, CancellationToken token = default)
    {
        lock (_lock)
        {
            if (_records.ByID(storyboard._id) is { } stored && stored.Version != storyboard.Version)
            {
                throw new StoryboardChangedException();
            }
            if (string.IsNullOrWhiteSpace(storyboard.FriendlyID))
            {
                storyboard.FriendlyID = NextFriendlyID();
            }
            // A named character gets its name as the friendly ID prompts and captions call it by,
            // kept from then on.
            foreach (var sheet in storyboard.CharacterSheets.Where(sheet => string.IsNullOrWhiteSpace(sheet.FriendlyID)))
            {
                sheet.FriendlyID = sheet.Name.Trim();
            }
            // The keyframes are numbered in their order, so a removal renumbers the later ones.
            NumberFromOne(storyboard.Keyframes.OrderBy(card => card.Sequence).ToList());
            storyboard.Version++;
            storyboard.DateUpdated = _time.GetUtcNow();
            storyboard.UpdatedBy = Environment.UserName;
            return Task.FromResult(_records.Write(storyboard._id, storyboard));
        }
    }

    /// <summary>
    /// Replaces one keyframe in the storyboard that holds it; a new one is added to the storyboard
    /// it names, after the last place on its board.
    /// </summary>
    public Task<Keyframe> SaveKeyframe(Keyframe keyframe, CancellationToken token = default)
    {
        lock (_lock)
        {
            var storyboard = _records.All().FirstOrDefault(candidate => candidate.Keyframes.Any(card => card._id == keyframe._id));
            if (storyboard is null)
            {
                storyboard = _records.ByID(keyframe.StoryboardID)
                    ?? throw new InvalidOperationException("That keyframe is on no storyboard.");
                keyframe = keyframe.Copy();
                keyframe.Sequence = storyboard.Keyframes.Select(card => card.Sequence).DefaultIfEmpty(0).Max() + 1;
                storyboard.Keyframes.Add(keyframe);
            }
            else
            {
                var index = storyboard.Keyframes.FindIndex(card => card._id == keyframe._id);
                storyboard.Keyframes[index] = keyframe;
            }
            Write(storyboard);
            return Task.FromResult(keyframe.Copy());
        }
    }

    /// <summary>
    /// Moves a keyframe to another place in its storyboard's order, counted from 0, and numbers
    /// the places from 1 again.
    /// </summary>
    public Task MoveKeyframe(Guid keyframeID, int newIndex, CancellationToken token = default)
    {
        lock (_lock)
        {
            var storyboard = Holding(keyframeID);
            var ordered = storyboard.Keyframes.OrderBy(card => card.Sequence).ToList();
            var keyframe = ordered.Single(card => card._id == keyframeID);
            ordered.Remove(keyframe);
            ordered.Insert(Math.Clamp(newIndex, 0, ordered.Count), keyframe);
            NumberFromOne(ordered);
            storyboard.Keyframes = ordered;
            Write(storyboard);
            return Task.CompletedTask;
        }
    }

    public Task Delete(Guid id, CancellationToken token = default)
    {
        _records.Delete(id);
        return Task.CompletedTask;
    }

    /// <summary>Puts one ID in place of another wherever a storyboard names it; answers how many places.</summary>
    public int ReplaceID(Guid oldID, Guid newID)
    {
        lock (_lock)
        {
            var replaced = 0;
            foreach (var storyboard in _records.All())
            {
                var text = JsonSerializer.Serialize(storyboard, JsonRecords<Storyboard>.Options);
                var count = text.Split(oldID.ToString()).Length - 1;
                if (count > 0)
                {
                    Write(JsonSerializer.Deserialize<Storyboard>(text.Replace(oldID.ToString(), newID.ToString()),
                        JsonRecords<Storyboard>.Options)!);
                    replaced += count;
                }
            }
            return replaced;
        }
    }

    private string NextFriendlyID()
    {
        var highest = _records.All()
            .Select(storyboard => storyboard.FriendlyID.StartsWith("S-", StringComparison.Ordinal)
                && int.TryParse(storyboard.FriendlyID.AsSpan(2), out var number) ? number : 0)
            .DefaultIfEmpty(0)
            .Max();
        return $"S-{highest + 1:000}";
    }

    private Storyboard Holding(Guid keyframeID) =>
        _records.All().FirstOrDefault(storyboard => storyboard.Keyframes.Any(card => card._id == keyframeID))
        ?? throw new InvalidOperationException("That keyframe is on no storyboard.");

    /// <summary>Gives the keyframes their places in this order, counted from 1.</summary>
    private static void NumberFromOne(List<Keyframe> ordered)
    {
        for (var place = 0; place < ordered.Count; place++)
        {
            ordered[place].Sequence = place + 1;
        }
    }

    private void Write(Storyboard storyboard)
    {
        storyboard.Version++;
        storyboard.DateUpdated = _time.GetUtcNow();
        _records.Write(storyboard._id, storyboard);
    }
}
