using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards
{
    /// <summary>
    /// Names the tools a storyboard's stills and clips were made with, for
    /// the starter prompts' <c>{{VIDEO_TOOL}}</c> token. Both kinds are kept:
    /// a restyle over another tool's frames leaves <see cref="MediaItem"/>s
    /// made with one tool and keyframes staged for another, and the prompt
    /// must see both rather than whichever the agent last asked for.
    /// </summary>
    public static class VideoToolNames
    {
        /// <summary>
        /// One storyboard's takes: every keyframe's staged video model, the
        /// base prompt's clip tool, and the style stamp the storyboard's own
        /// clip media was made under - distinct, non-blank, and ignoring
        /// letter case. Carried clips pass through untouched and so count
        /// too: a clip is film the storyboard contains, whether or not this
        /// run made it. Alphabetical, so the token reads the same whatever
        /// order the takes arrived in.
        /// </summary>
        public static IReadOnlyList<string> Of(
            Storyboard storyboard, IEnumerable<MediaItem> media)
        {
            // Blank names are dropped after trimming, and a clip with no style stamp adds an empty
            // name that is dropped the same way. Distinct keeps the first spelling seen, so a
            // keyframe's spelling wins over the base prompt's and a clip's. For example "Alpha", "
            // alpha " and "" give just "Alpha". Sorting ignores case too, so "beta" comes before
            // "Gamma".
            return storyboard.Keyframes.Select(keyframe => keyframe.VideoMadeWith)
                .Append(storyboard.BasePrompt.VideoMadeWith)
                .Concat(media
                    .Where(item => item.Take is
                        { Target.Kind: TakeTargetKind.BaseClip }
                        && item.Kind == FileKind.Video)
                    .Select(item => item.StyleStamp?.MadeWith ?? ""))
                .Select(name => name.Trim())
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
