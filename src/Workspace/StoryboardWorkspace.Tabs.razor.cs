using TELTATRO.FilesContext.Blick;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace TELTATRO.VideoProducerContext.Blick.Workspace;

public partial class StoryboardWorkspace : ComponentBase, IAsyncDisposable
{
	/// <summary>
	/// The tabs this page always has, in the order the bar shows them.
	/// </summary>
	private static readonly IReadOnlyList<(TabItem Tab, StoryboardWorkTab? Category)> _builtInTabs =
	[
		(Tab: new("storyboard", "Storyboard"), Category: StoryboardWorkTab.Storyboard),
		(Tab: new("story", "Story"), Category: StoryboardWorkTab.Story),
		(Tab: new("script", "Script"), Category: StoryboardWorkTab.Script),
		(Tab: new("characters", "Characters"), Category: StoryboardWorkTab.Characters),
		(Tab: new("props", "Props"), Category: StoryboardWorkTab.Props),
		(Tab: new("locations", "Locations/Scenes"), Category: StoryboardWorkTab.Locations),
		(Tab: new("base-prompt", "Base prompt"), Category: StoryboardWorkTab.BasePrompt),
	];

	/// <summary>
	/// Link a media item to a shot, autosaving the change. A shot that is no longer on the board is
	/// left alone.
	/// </summary>
	private async Task AssignAsset(Guid keyframeID, MediaItem item)
	{
		var keyframe = _storyboard?.Keyframes.FirstOrDefault(candidate => candidate._id == keyframeID);

		if (keyframe is null)
			return;

		Remember(item);

		var position = KeyframeNeighbours.PositionOf(_storyboard!, keyframe).Number;
		// Only the copy gets the new media ID. The keyframe held in _storyboard is not changed
		// here.
		var copy = keyframe.Copy();
		copy.AssetMediaItemID = item._id;

		await StoryboardWrite(board => board.WriteKeyframe(copy), "Could not save the shot");

		// While a callout is set, no announcement is made for this link.
		if (_callout is null)
			_announcement = $"{MediaPaths.FileNameOf(item.RelativePath)} linked to shot {position}.";

		_handle!.RaiseChanged();
		// Card pictures are requested only when that component is set.
		_cardPictures?.Request();
	}

	/// <summary>
	/// Go to a location view: its location, on the Locations tab, with that view's card open for
	/// choosing. A view that cannot be found is left alone.
	/// </summary>
	private async Task GoToLocationView(Guid viewID)
	{
		// If several locations hold this view ID, the first one wins. A null storyboard also
		// leaves things alone.
		var location = _storyboard?.Locations.FirstOrDefault(candidate => candidate.Views.Any(view => view._id == viewID));

		if (location is null)
			return;

		_currentCards.CurrentLocationID = location._id;
		_currentCards.CurrentLocationViewID = viewID;
		// Set before switching tabs so it is waiting when the Locations tab renders. "N" writes
		// the Guid as 32 hex digits without hyphens.
		_focusAfterRenderID = $"locview-{viewID:N}-pick";

		await ShowTab(LocationsTabKey);
	}
}
