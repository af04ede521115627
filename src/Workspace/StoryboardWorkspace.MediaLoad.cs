using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.Blicks.Contracts;
using TELTATRO.Common;
using TELTATRO.Common.Logging;
using TELTATRO.Data.Core;
using TELTATRO.FilesContext.Blick;
using TELTATRO.VideoProducerContext.Blick.Components;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace TELTATRO.VideoProducerContext.Blick.Workspace
{
    public partial class StoryboardWorkspace : ComponentBase, IAsyncDisposable
    {
        // A storyboard's media by identity, here where the workspace names and keeps it.
        private async Task LoadMedia()
        {
            // Taken once so every await below works against one storyboard; the check further down
            // compares against this copy.
            Storyboard storyboard = _storyboard;
            if (storyboard == null)
                return;

            try
            {
                // A blank folder reads nothing, so only the referenced pictures are looked up. A
                // repeated _id makes ToDictionary throw, which lands in the catch below.
                Dictionary<Guid, MediaItem> byID = string.IsNullOrWhiteSpace(storyboard.BinFolder)
                    ? new Dictionary<Guid, MediaItem>()
                    : (await MediaItems.UnderFolder(storyboard.BinFolder)).ToDictionary(item => item._id);

                // A picture a sheet or a scene names - a reference shot's frame, a subject's picture, a
                // keyframe attachment - so the card can show its thumbnail; one not in the folder still.
                foreach (Guid id in ReferencedMediaIDs(storyboard).Where(id => !byID.ContainsKey(id)).Distinct().ToList())
                {
                    // An id that finds nothing is left out, and its card shows no thumbnail.
                    MediaItem? item = await MediaItems.ByID(id);
                    if (item != null)
                        byID[id] = item;
                }

                // Another storyboard was opened while this one loaded; its media must not be
                // replaced by this older result.
                if (storyboard != _storyboard)
                    return;

                _mediaByID = byID;

                // Ask each shot's renders again: a take saved at the same moment as an earlier request
                // went up found no file then and came back showing nothing, and nothing re-asked for it.
                _cardPictures?.Request();
            }
            catch (Exception exception)
            {
                // On failure the previous media map stays as it was.
                Logger.AddToErrorLog(exception, "Could not load the media for a storyboard and its sheets.");
            }
        }
    }
}
