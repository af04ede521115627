using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TELTATRO.FilesContext.Blick;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Workspace
{
    /// <summary>
    /// One handle per workspace, given to panels. Reads go through the workspace's paths each time,
    /// and calls that change what is shown raise Changed once they finish.
    /// </summary>
    public sealed class StoryboardWorkspaceHandle
    {
        /// <summary>
        /// Starts empty rather than null, so readers can enumerate it before it is set.
        /// </summary>
        public IReadOnlyList<string> ExtraPromptLines { get; internal set; } = Array.Empty<string>();

        private readonly StoryboardWorkspacePaths _paths;

        internal StoryboardWorkspaceHandle(StoryboardWorkspacePaths paths)
        {
            _paths = paths;
        }

        // The storyboard and its media - always the ones on display now, so a panel rendering either
        // gets this opening's rather than an older one's, and asks again when told they have changed.
        public Storyboard Storyboard => _paths.Storyboard();
        public IReadOnlyDictionary<Guid, MediaItem> MediaByID => _paths.MediaByID();

        // Whether what is open has been changed since its storyboard was last written, and what has
        // failed. The indicator reads these, so it says the same wherever it is shown.
        public SaveState SaveState { get; private set; }
        public string? SaveProblem { get; private set; }

        // Whether the change that failed was one Automatic recorded on its own. A body being re-read
        // has not yet raised anything when that goes wrong - what is changed is the page the next
        // change is then taken from - so the page rebuilding its outline reads this instead, and
        // offers the automation the work back rather than saying nothing was lost.
        internal bool HasUnconfirmedAutomaticModeSave { get; private set; }
        /// <summary>
        /// Only SetSaveState with None or Saved clears this; a further Error keeps it set.
        /// </summary>
        internal void MarkAutomaticModeSaveUnconfirmed()
        {
            HasUnconfirmedAutomaticModeSave = true;
        }

        internal void SetSaveState(SaveState state, string? errorText)
        {
            SaveState = state;
            // Only an error keeps its text, trimmed and without trailing full stops: " Disk full.
            // " becomes "Disk full". A null text stays null.
            SaveProblem = state == SaveState.Error ? errorText?.Trim().TrimEnd('.') : null;

            // A save that is now current is settled: neither is recoverable, and keeping the flag past
            // this would let a later failure bring the page's layout back over what was saved.
            if (state == SaveState.None || state == SaveState.Saved)
                HasUnconfirmedAutomaticModeSave = false;
        }

        // Raised after anything done here has been applied to what is on screen, so an interface
        // that has not been shown since rebuilds against what was taken rather than what was open.
        public event Action? Changed;

        // A take dragged from a shot's card and dropped on a column, a thumbnail, or a name - done
        // here because the storyboard and its media are being kept here already, so the drop reads
        // and persists against the right take whether the card dragged from is the one on screen.
        public event Action<TakeTarget, MediaItem>? TakeDropped;
        public bool CanReveal => _paths.CanReveal();

        // Replaces one keyframe's settings outright - the shot does its own read-modify-save
        // around it, since the location and the time of day a revision is written with are its own.
        public async Task UpdateKeyframe(Keyframe copy)
        {
            await _paths.UpdateKeyframe(copy);
            // Changed is raised only once the update has completed; if it throws, panels are not
            // told.
            RaiseChanged();
        }

        // Takes a change to what the storyboard holds or says, records Automatic mode's host change,
        // then writes it and announces it - so every place that did its own three of these in a row
        // follows the one save rule.
        public async Task ChangeAndSave(Action<Storyboard> change)
        {
            // As with UpdateKeyframe, a failed save raises no Changed.
            await _paths.ChangeAndSave(change);
            RaiseChanged();
        }

        // Carries out an instruction a generated change contained that did not come across on its own.
        public Task ShowTab(string key)
        {
            return _paths.ShowTab(key);
        }

        public Task Reveal(string relativePath)
        {
            return _paths.Reveal(relativePath);
        }

        public Task ShowShot(Guid keyframeID, ShotSection? section, ShotReturn? returnTo = null)
        {
            return _paths.ShowShot(keyframeID, section, returnTo);
        }

        public Task ShowShotForReview(Guid keyframeID, ShotSection section, ShotReturn? returnTo = null)
        {
            return _paths.ShowShotForReview(keyframeID, section, returnTo);
        }

        public Task ShowCharacter(Guid sheetID)
        {
            return _paths.ShowCharacter(sheetID);
        }

        public Task ShowLocation(Guid locationID)
        {
            return _paths.ShowLocation(locationID);
        }

        // Where the open shot was left, to be taken up by whatever takes its place.
        public ShotReturn? ReturnToShowingTab => _paths.ReturnToShowingTab();

        // Waits for the storyboard and its sheets to have been read where they are - the worker's
        // instructions, which have to reach what names them.
        public Task WhenLoaded()
        {
            return _paths.WhenLoaded();
        }

        public void ShowChat()
        {
            _paths.ShowChat();
        }

        // Reads the media again, for what named a change afterwards - the reading the move gave up.
        public async Task ReloadMedia()
        {
            // Raised after the reload so panels reading MediaByID get the new map.
            await _paths.ReloadMedia();
            RaiseChanged();
        }

        // Re-reads the document from where it is saved, for what the chat changed.
        public Task ReadAgain()
        {
            // Unlike ReloadMedia, this raises no Changed itself.
            return _paths.ReadAgain();
        }

        /// <summary>
        /// With no subscriber nothing happens; handlers run on the caller before this returns.
        /// </summary>
        internal void RaiseChanged()
        {
            Changed?.Invoke();
        }

        internal void RaiseTakeDropped(TakeTarget target, MediaItem item)
        {
            TakeDropped?.Invoke(target, item);
        }
    }
}
