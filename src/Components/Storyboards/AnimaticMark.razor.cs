using System.Threading.Tasks;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using TELTATRO.VideoProducerContext.Blick.Hosting;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards
{
    /// <summary>
    /// The storyboard's standing animatic, shown once in the header above
    /// the stages: a pill naming the state, the exact edits that made it
    /// stale, and Mark reviewed.
    /// </summary>
    /// <remarks>
    /// The header is where "what state is this in" is always visible, so the
    /// animatic belongs there. The decision is taken here by the user and
    /// persisted through the workspace handle, not by the agent.
    /// </remarks>
    public partial class AnimaticMark : ComponentBase, IDisposable
    {
        /// <summary>
        /// The pill's words for a stale animatic.
        /// </summary>
        public const string OutOfDateLabel = "Animatic out of date";

        /// <summary>
        /// The most edits the pill states before summarizing the rest.
        /// </summary>
        public const int ChangesShown = 3;

        [Inject]
        private IServiceProvider? Provider { get; set; }

        [CascadingParameter]
        public StoryboardWorkspaceHandle? Handle { get; set; }

        /// <summary>
        /// Whether a run is in flight; a decision taken mid-run would race
        /// the agent's proposals over the same storyboard in the store.
        /// </summary>
        [Parameter]
        public bool IsBusy { get; set; }

        bool _isClearOpen;
        StoryboardWorkspaceHandle? _subscribed;
        IImagePromptSender? _sender;

        private string AgentName => _sender?.AgentName ?? "the agent";

        private string NotBuiltHint => "No animatic yet. Ask " + AgentName
            + " to build one.";

        private static string DataValue(AnimaticState.Standing status) => status switch
        {
            AnimaticState.Standing.Approved => "approved",
            AnimaticState.Standing.Stale => "stale",
            _ => "none",
        };

        /// <summary>
        /// Each class begins with a space so it can be appended to the pill's base class. The none
        /// state adds nothing.
        /// </summary>
        private static string PillClass(AnimaticState.Standing status) => status switch
        {
            AnimaticState.Standing.Approved => " vp-status-ready",
            AnimaticState.Standing.Stale => " vp-animatic-stale",
            _ => "",
        };

        private static string ShortList(IReadOnlyList<AnimaticState.Change> changes)
        {
            string shown = string.Join(", ", changes.Take(ChangesShown)
                .Select(change => change.Words));
            // Three or fewer edits are all listed, and five give "a, b, c and 2 more". No edits
            // give an empty string.
            return changes.Count <= ChangesShown
                ? shown
                : $"{shown} and {changes.Count - ChangesShown} more";
        }

        private RenderFragment ClearedNotice(AnimaticState state) => builder =>
        {
            // The sequence numbers are fixed literals so the renderer can match these frames
            // across renders.
            builder.AddContent(46, "The approval of Animatic v");
            builder.AddContent(47, state.Version);
            builder.AddContent(48, " is cleared. At Film autopilot, ");
            builder.AddContent(49, AgentName);
            builder.AddContent(50, " drafts no clip until an animatic is approved again.");
        };

        /// <inheritdoc />
        protected override void OnInitialized()
        {
            // Without a registered sender this stays null, and the text falls back to "the agent".
            _sender = Provider!.GetService(typeof(IImagePromptSender)) as IImagePromptSender;
        }

        /// <inheritdoc />
        protected override void OnParametersSet()
        {
            // The handle is compared by reference, so a re-render that passes the same handle
            // keeps the one subscription instead of adding a second. On a new handle the old one
            // is unhooked first, or its edits would keep re-rendering this component.
            if (ReferenceEquals(Handle, _subscribed))
            {
                return;
            }
            if (_subscribed != null)
            {
                _subscribed.Changed -= OnHandleChanged;
            }
            _subscribed = Handle;
            if (Handle != null)
            {
                Handle.Changed += OnHandleChanged;
            }
        }

        private void OnHandleChanged()
        {
            // The handle raises off the UI thread, after an edit, build, or
            // approval lands.
            InvokeAsync(StateHasChanged);
        }

        private Task Approve()
        {
            if (Handle == null || IsBusy)
            {
                return Task.CompletedTask;
            }
            return Handle.ChangeAndSave(storyboard =>
            {
                // Approval is pinned to the version actually built. With nothing built, the change
                // leaves the storyboard as it is.
                if (storyboard.AnimaticBuiltVersion is int builtVersion)
                {
                    AnimaticApprovalRules.Approve(storyboard, builtVersion);
                }
            });
        }

        private void OpenClear()
        {
            _isClearOpen = true;
        }

        private void CancelClear()
        {
            _isClearOpen = false;
        }

        private async Task ConfirmClear()
        {
            if (Handle == null || IsBusy)
            {
                return;
            }
            await Handle.ChangeAndSave(AnimaticApprovalRules.Clear);
            // This is closed only after the save finishes, so a save that throws leaves the
            // confirmation open.
            _isClearOpen = false;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (_subscribed != null)
            {
                _subscribed.Changed -= OnHandleChanged;
            }
        }
    }
}
