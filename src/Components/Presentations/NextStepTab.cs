namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

/// <summary>Where the project stands, and the one thing to do next.</summary>
/// <remarks>
/// One place says the one step to do now, with a short list of what follows.
///
/// A step is the first thing with work left on it. When a step is done, a
/// short beat says what it unlocked, then the next step arrives.
///
/// Doing a step clears it, so the next step is simply the first step with
/// work left.
/// </remarks>
public partial class NextStepTab : ComponentBase, IDisposable
{
    /// <summary>How many steps the "After this" list shows at most.</summary>
    private const int AfterThisCount = 5;

    /// <summary>How long the beat after a finished step shows before the next step takes its place.</summary>
    private static readonly TimeSpan BeatDuration = TimeSpan.FromSeconds(2);

    [CascadingParameter] public StoryboardWorkspaceHandle? Handle { get; set; }
    [Parameter, EditorRequired] public PresentationSaveLoop Loop { get; set; } = default!;

    /// <summary>Where "What to do next" was clicked from, or null when it was opened without someone working alongside it.</summary>
    [Parameter] public ShotReturn? ShotReturn { get; set; }

    /// <summary>Opens the brief, where the work folder is chosen.</summary>
    [Parameter] public EventCallback OnShowBrief { get; set; }

    /// <summary>Opens the Steps tab, where the guide's done boxes are.</summary>
    [Parameter] public EventCallback OnShowSteps { get; set; }

    /// <summary>Whether the project has a work folder. Without one, the media pool stays empty.</summary>
    [Parameter] public bool HasFolder { get; set; } = true;

    /// <summary>
    /// The chat's quick questions, next to the step they ask about.
    /// </summary>
    [Parameter] public EventCallback<IReadOnlyList<string>> OnPromptsChanged { get; set; }

    [Inject] private VideoProducerScript Script { get; set; } = default!;
    [Inject] private IFileQueries Files { get; set; } = default!;
    [Inject] private IServiceProvider Provider { get; set; } = default!;
    [Inject] private IErrorLogger Logger { get; set; } = default!;
    [Inject] private TimeProvider Time { get; set; } = default!;

    /// <summary>
    /// Where do the hooks live. Pass one that stays put across the tab leaving and coming back, or the hooks come back as the start.
    /// </summary>
    [Parameter] public NextStepPlace Place { get; set; } = new();

    private Presentation Presentation => Loop.Presentation;

    /// <summary>What was computed, before any hooks are applied.</summary>
    private List<NextStepEntry> _entries = [];

    /// <summary>The one the page is waiting on, with hooks applied.</summary>
    private NextStepEntry? _current;

    /// <summary>
    /// The row on screen. Lags behind <see cref="_current"/> while the one-time beat after a shot means plays: until then, a shot happening shows as the found work, not as a different "Now" behind it.
    /// </summary>
    private NextStepEntry? _shown;

    /// <summary>The step that was finished, or null when no beat shows.</summary>
    private Beat? _beat;

    /// <summary>Ends the beat. Null until one shows.</summary>
    private ITimer? _beatTimer;

    private string? _announcement;
    private bool _focusTitle;

    /// <summary>The quick questions reported last, so a re-render does not report them again.</summary>
    private IReadOnlyList<string>? _reportedPrompts;

    // Recalculate runs by hand. The page also recomputes on its own, when the
    // save loop settles and when the workspace changes, so this tab turns the
    // same way without being asked.
    private bool _isRecalculating;

    /// <summary>
    /// The key that was waiting when a recalculation read no change, named until the waiting step changes on its own - where the plain note above it says nothing has changed without revealing that a recalculation ran. Null once it has, and so outside a recalculation's result.
    /// </summary>
    private string? _unchangedKey;
    private string? _recalculateError;

    /// <summary>The steps after the current one: the first few with work left, then up to two set aside.</summary>
    private List<NextStepEntry> AfterThis
    {
        get
        {
            List<NextStepEntry> rest = _entries.Where(entry => entry.Key != _current?.Key).ToList();
            List<NextStepEntry> aside = rest.Where(entry => entry.Step?.IsSetAside ?? false).Take(2).ToList();
            // Set-aside rows always go last, and at most two of them. The other rows fill the
            // remaining room. For example, with 8 entries, the current one removed and 3 set
            // aside: the first two set-aside rows go to the end, the other 5 rows give their first
            // 3, and 5 rows show. The third set-aside row can still appear among those first 3.
            return rest
                .Where(entry => !aside.Contains(entry))
                .Take(AfterThisCount - aside.Count)
                .Concat(aside)
                .ToList();
        }
    }

    private RenderFragment ChevronRight => builder =>
    {
        builder.AddMarkupContent(166, "<svg class=\"vp-needs-glyph\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M6 3.5l4.5 4.5L6 12.5\"></path></svg>");
    };

    private RenderFragment Check => builder =>
    {
        builder.AddMarkupContent(167, "<svg class=\"vp-needs-glyph\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"><path d=\"M3.5 8.5l3 3 6-7\"></path></svg>");
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each sequence number belongs to one source position and must stay the same across
        // renders, because the renderer diffs by it. New elements need new, unused numbers rather
        // than reordered ones.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-brief vp-next");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vp-brief-head");
        builder.AddMarkupContent(4, "<h2 class=\"vp-brief-title\">Next step</h2>");
        builder.OpenComponent<SaveStatus>(5);
        builder.AddComponentParameter(6, "State", Loop.State);
        builder.AddComponentParameter(7, "SavedAt", Loop.SavedAt);
        builder.AddComponentParameter(8, "ErrorText", Loop.ErrorText);
        builder.CloseComponent();
        builder.CloseElement();

        // With no storyboard, `Recompute` has emptied the list, so loading shows in place of the
        // empty state.
        if (Handle?.Storyboard == null)
        {
            builder.AddMarkupContent(9, "<p id=\"vp-next-loading\" class=\"vp-hint\">Working out the next step&hellip;</p>");
        }
        else if (_current == null && _beat == null)
        {
            builder.OpenComponent<EmptyState>(10);
            builder.AddComponentParameter(11, "Title", "Nothing left to do");
            builder.AddComponentParameter(12, "ChildContent", (RenderFragment)(content =>
                content.AddContent(13, "Every shot has what it needs and every step is done. The Steps tab has the list.")));
            builder.AddComponentParameter(14, "Actions", (RenderFragment)(actions =>
            {
                actions.OpenElement(15, "button");
                actions.AddAttribute(16, "type", "button");
                actions.AddAttribute(17, "id", "vp-next-open-steps");
                actions.AddAttribute(18, "class", "vp-btn");
                actions.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowSteps.InvokeAsync()));
                actions.AddContent(20, "Open the Steps tab");
                actions.CloseElement();
            }));
            builder.CloseComponent();
        }
        else
        {
            if (_beat is { } beat)
            {
                RenderBeat(builder, beat);
            }
            else if (_current is { } current)
            {
                RenderCurrent(builder, current);
            }

            RenderAfterThis(builder);
            RenderFoot(builder);
        }

        // The live region is always rendered, even while empty. Screen readers announce changes to
        // a region that already exists, and may miss one inserted together with its text.
        builder.OpenElement(160, "span");
        builder.AddAttribute(161, "id", "vp-next-status");
        builder.AddAttribute(162, "class", "vp-visually-hidden");
        builder.AddAttribute(163, "role", "status");
        builder.AddAttribute(164, "aria-live", "polite");
        builder.AddContent(165, _announcement);
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderBeat(RenderTreeBuilder builder, Beat beat)
    {
        builder.OpenElement(21, "section");
        builder.AddAttribute(22, "id", "vp-next-done");
        builder.AddAttribute(23, "class", "vp-next-action is-done");
        builder.AddAttribute(24, "aria-labelledby", "vp-next-title");
        // The whole done card dismisses on click, not just the button, so any click moves on to
        // the next step.
        builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissBeat));

        builder.OpenElement(26, "p");
        builder.AddAttribute(27, "class", "vp-next-kind");
        builder.AddContent(28, Check);
        builder.AddMarkupContent(29, "<span>Done</span>");
        builder.CloseElement();

        builder.OpenElement(31, "h3");
        builder.AddAttribute(32, "id", "vp-next-title");
        builder.AddAttribute(33, "class", "vp-next-title");
        builder.AddContent(34, "Done: ");
        builder.AddContent(35, beat.Title);
        builder.CloseElement();

        builder.OpenElement(37, "p");
        builder.AddAttribute(38, "id", "vp-next-unlocks");
        builder.AddAttribute(39, "class", "vp-next-unlocks");
        builder.AddContent(40, beat.Unlocks);
        builder.CloseElement();

        if (beat.Result is { } result)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "vp-take-picture " + (beat.IsReference ? "is-square" : "is-wide"));
            builder.OpenComponent<MediaThumb>(43);
            builder.AddComponentParameter(44, "RelativePath", result.RelativePath);
            builder.AddComponentParameter(45, "Kind", result.Kind);
            builder.AddComponentParameter(46, "AspectRatio", beat.IsReference ? "1 / 1" : "16 / 9");
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (beat.ClipURL is { } clipURL)
        {
            builder.OpenElement(47, "video");
            builder.AddAttribute(48, "id", "vp-next-first-clip");
            builder.AddAttribute(49, "class", "vp-next-clip");
            builder.AddAttribute(50, "src", clipURL);
            builder.AddAttribute(51, "autoplay");
            builder.AddAttribute(52, "muted");
            builder.AddAttribute(53, "playsinline");
            builder.AddAttribute(54, "controls");
            builder.AddAttribute(55, "aria-label", "Clip " + beat.ClipName);
            builder.CloseElement();
        }

        if (beat.Line is { } line)
        {
            builder.OpenElement(56, "p");
            builder.AddAttribute(57, "id", "vp-next-first-line");
            builder.AddAttribute(58, "class", "vp-next-why");
            builder.AddContent(59, line);
            builder.CloseElement();
        }

        builder.OpenElement(60, "div");
        builder.OpenElement(61, "button");
        builder.AddAttribute(62, "type", "button");
        builder.AddAttribute(63, "id", "vp-next-continue");
        builder.AddAttribute(64, "class", "vp-btn vp-btn-primary");
        builder.AddAttribute(65, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissBeat));
        builder.AddContent(66, "Next step");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderCurrent(RenderTreeBuilder builder, NextStepEntry current)
    {
        NextStep? step = current.Step;
        bool isGone = step != null && IsSourceGone(step);

        builder.OpenElement(67, "section");
        builder.AddAttribute(68, "id", "vp-next-action");
        builder.AddAttribute(69, "class", "vp-next-action");
        builder.AddAttribute(70, "aria-labelledby", "vp-next-title");
        // A null value leaves the attribute off entirely, so only a gone source carries
        // `data-source-state`.
        builder.AddAttribute(71, "data-source-state", isGone ? "gone" : null);

        builder.OpenElement(72, "p");
        builder.AddAttribute(73, "class", "vp-next-kind");
        builder.AddContent(74, current.Text.Eyebrow);
        builder.CloseElement();

        builder.OpenElement(76, "h3");
        builder.AddAttribute(77, "id", "vp-next-title");
        builder.AddAttribute(78, "class", "vp-next-title");
        builder.AddAttribute(79, "tabindex", "-1");
        builder.AddContent(80, current.Text.Title);
        builder.CloseElement();

        if (Place.PickedKey != null)
        {
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "type", "button");
            builder.AddAttribute(83, "id", "vp-next-back");
            builder.AddAttribute(84, "class", "vp-link-button");
            builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToRules));
            builder.AddContent(86, "Back to the next step");
            builder.CloseElement();
        }

        builder.OpenElement(87, "p");
        builder.AddAttribute(88, "class", "vp-next-why");
        // A gone source shows the requirement's own "to meet" words in place of the usual reason.
        // `isGone` implies that `step` and its action are set.
        builder.AddContent(89, isGone ? step!.Action!.Requirement.ToMeet : current.Text.Why);
        builder.CloseElement();

        // The waiting line after a copied prompt is left out for a gone source, whose words
        // already say what happened.
        if (!isGone && step?.Mark?.PromptCopiedAt is { } copiedAt)
        {
            builder.OpenElement(90, "p");
            builder.AddAttribute(91, "id", "vp-next-waiting");
            builder.AddAttribute(92, "class", "vp-hint vp-next-waiting");
            builder.AddContent(93, "Prompt copied at ");
            builder.AddContent(94, TimeOf(copiedAt));
            builder.AddContent(95, ". ");
            builder.AddContent(96, NextStepWords.WaitingLine(step, Handle!.Storyboard!));
            builder.CloseElement();
        }

        builder.AddContent(97, Body(current));

        // "Not now" is offered only for generated-shot actions with a target. Setting aside writes
        // to that target.
        if (step?.Target != null && step.Kind == NextStepKind.ShotAction && IsGenerated(step))
        {
            builder.OpenElement(98, "div");
            builder.OpenElement(99, "button");
            builder.AddAttribute(100, "type", "button");
            builder.AddAttribute(101, "id", "vp-next-not-now");
            builder.AddAttribute(102, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetAside(step)));
            builder.AddContent(104, "Not now");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(105, "p");
        builder.AddAttribute(106, "id", "vp-next-unlocks");
        builder.AddAttribute(107, "class", "vp-next-unlocks");
        builder.AddContent(108, Check);
        builder.OpenElement(109, "span");
        builder.AddContent(110, current.Text.Unlocks);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderAfterThis(RenderTreeBuilder builder)
    {
        List<NextStepEntry> afterThis = AfterThis;
        if (afterThis.Count == 0)
        {
            return;
        }

        builder.OpenElement(111, "section");
        builder.AddAttribute(112, "class", "vp-next-after");
        builder.AddAttribute(113, "aria-labelledby", "vp-next-after-h");
        builder.AddMarkupContent(114, "<h3 id=\"vp-next-after-h\" class=\"vp-pane-title\">After this</h3>");
        builder.OpenElement(115, "ol");
        builder.AddAttribute(116, "class", "vp-next-after-list");

        foreach (NextStepEntry entry in afterThis)
        {
            string? reuse = entry.Step == null ? null : NextStepWords.ReuseNote(entry.Step, Handle!.Storyboard!);
            Keyframe? rowShot = entry.Step == null ? null : ShotOf(entry.Step);

            builder.OpenElement(117, "li");
            builder.AddAttribute(118, "class", "vp-next-after-row");
            // Rows are matched by step key across recomputes, so a row keeps its element when
            // others come or go. Two rows with the same key would make the renderer throw.
            builder.SetKey(entry.Key);

            builder.OpenElement(119, "button");
            builder.AddAttribute(120, "type", "button");
            builder.AddAttribute(121, "class", "vp-next-after-item");
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Pick(entry)));

            builder.OpenElement(123, "span");
            builder.AddAttribute(124, "class", "vp-next-after-title");
            builder.AddContent(125, entry.Text.Title);
            builder.CloseElement();

            builder.OpenElement(127, "span");
            builder.AddAttribute(128, "class", "vp-next-after-detail");
            builder.AddContent(129, entry.Text.Eyebrow);
            builder.AddContent(130, reuse == null ? "" : " · " + reuse);
            if (entry.Step?.IsSetAside ?? false)
            {
                builder.AddMarkupContent(131, "<span class=\"vp-status-pill vp-status-archived\">Set aside</span>");
            }

            builder.CloseElement();
            builder.CloseElement();

            if (rowShot != null)
            {
                builder.OpenElement(132, "button");
                builder.AddAttribute(133, "type", "button");
                builder.AddAttribute(134, "id", "vp-next-after-open-" + ElementKey(entry.Key));
                builder.AddAttribute(135, "class", "vp-btn vp-next-after-open");
                builder.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenShot(entry.Step!, rowShot)));
                builder.AddMarkupContent(137, "Open shot ");
                builder.AddContent(138, rowShot.ShotName());
                builder.AddContent(139, ChevronRight);
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFoot(RenderTreeBuilder builder)
    {
        builder.OpenElement(140, "div");
        builder.AddAttribute(141, "class", "vp-next-foot");
        builder.AddMarkupContent(142, "<p id=\"vp-next-fallback\" class=\"vp-hint vp-next-fallback\">Not the right next thing? Ask the chat: Find the next step.</p>");
        builder.OpenElement(143, "button");
        builder.AddAttribute(144, "type", "button");
        builder.AddAttribute(145, "id", "vp-next-recalculate");
        builder.AddAttribute(146, "class", "vp-btn vp-next-recalculate" + (_isRecalculating ? " is-busy" : ""));
        // A false value leaves `disabled` off the button.
        builder.AddAttribute(147, "disabled", _isRecalculating);
        builder.AddAttribute(148, "aria-busy", _isRecalculating ? "true" : "false");
        builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Recalculate));
        builder.AddContent(150, "Recalculate next step");
        builder.CloseElement();
        builder.CloseElement();

        if (_unchangedKey != null && _unchangedKey == _current?.Key && _beat == null)
        {
            builder.OpenElement(151, "p");
            builder.AddAttribute(152, "id", "vp-next-recalculate-same");
            builder.AddAttribute(153, "class", "vp-hint vp-next-recalculate-note");
            builder.AddContent(154, UnchangedNote);
            builder.CloseElement();
        }

        if (_recalculateError != null)
        {
            builder.OpenElement(155, "p");
            builder.AddAttribute(156, "id", "vp-next-recalculate-error");
            builder.AddAttribute(157, "class", "vp-hint vp-next-recalculate-note is-error");
            builder.AddAttribute(158, "role", "alert");
            builder.AddContent(159, _recalculateError);
            builder.CloseElement();
        }
    }

    // The tab can be away while the project is. The page's load (or creating
    // a project) raises the loop's change event before this tab exists, so
    // the screen would keep the "Nothing to do" from before and show the
    // project's real tabs without it. Recomputing when the tab next fills the
    // screen closes that gap. NextStepPage only mounts down the selected
    // tab's fragment, so mounting is being brought back when there is no
    // explicit hook.
    protected override void OnParametersSet()
    {
        // Mounting takes the loop's state on - the tab being back is a wholesale change of what the screen shows, not a hook arriving mid-search.
        if (!ReferenceEquals(_subscribedLoop, Loop))
        {
            // Handlers are swapped only when the instance changes. Re-subscribing on every
            // parameter set would stack duplicate handlers.
            UnsubscribeLoop();
            _subscribedLoop = Loop;
            Loop.StateChanged += OnOutside;
            Loop.Reloaded += OnReloaded;
        }

        if (!ReferenceEquals(_subscribedHandle, Handle))
        {
            UnsubscribeHandle();
            _subscribedHandle = Handle;
            if (Handle != null)
            {
                Handle.Changed += OnOutside;
            }
        }

        // Recomputing on every parameter set also catches a `HasFolder` or `Place` change, which
        // raise no event of their own.
        Recompute();
    }

    private StoryboardWorkspaceHandle? _subscribedHandle;

    private void OnReloaded(IReadOnlyList<string> taken)
    {
        OnOutside();
    }

    private void OnOutside()
    {
        // Loop and handle events may be raised off the renderer's context. `InvokeAsync` runs the
        // recompute and re-render there.
        InvokeAsync(() =>
        {
            Recompute();
            StateHasChanged();
        });
    }

    private void Recompute()
    {
        Storyboard? storyboard = Handle?.Storyboard;
        if (storyboard == null)
        {
            // With no storyboard, nothing is computed and no beat can show.
            _entries = [];
            _current = null;
            return;
        }

        List<NextStepEntry> entries = [];
        if (!HasFolder)
        {
            // Without a work folder, choosing one comes before every planned step.
            entries.Add(FolderEntry());
        }

        entries.AddRange(NextStepPlan
            .Of(Presentation, storyboard, Place.HeldLinkShotIDs, Handle.MediaByID.Values)
            .Select(step => new NextStepEntry(
                KeyOf(step),
                step,
                NextStepWords.Of(step, Presentation, storyboard))));

        NextStepEntry? was = _shown;
        // The finished step is the one on screen at the last recompute whose key is now missing
        // from the list. `_shown` is read before `_current` is replaced, so a step that was only
        // picked over, not finished, never counts.
        NextStepEntry? completed = was != null && entries.All(entry => entry.Key != was.Key) ? was : null;
        _entries = entries;
        // A picked key wins only when it is still in the list; otherwise the first entry is
        // current. An empty list leaves `_current` null, which shows the empty state unless a beat
        // is showing.
        _current = (Place.PickedKey is { } picked
            ? entries.FirstOrDefault(entry => entry.Key == picked)
            : null) ?? entries.FirstOrDefault();

        // A picked key that no longer matches any entry is cleared. Otherwise it would keep
        // silently steering later recomputes to a step that is not there.
        if (Place.PickedKey != null && _current?.Key != Place.PickedKey)
        {
            // The hook pointed at something that is no longer in the list, so the tab is back on its own.
            Place.PickedKey = null;
        }

        // A key can drop out of the list without its work being done. `IsMet` decides whether that
        // drop is worth a "Done" beat.
        if (completed != null && IsMet(completed, storyboard))
        {
            ShowBeat(completed, storyboard);
        }

        // `_shown` is set last, so the next recompute compares against this one. Each step that
        // drops out therefore gives at most one beat.
        _shown = _current;
    }

    /// <summary>
    /// The one step that asks for something before any project content can be worked on - choosing the work folder. Written as a step on the plan itself, with the work folder brief's wording, so the "What to do next" section reads like the rest of it.
    /// </summary>
    private NextStepEntry FolderEntry()
    {
        // An empty path means no folder was ever chosen. A set path reaching here means the chosen
        // folder could not be found.
        bool isUnset = string.IsNullOrWhiteSpace(Presentation.ContentRootPath);
        string why = isUnset
            ? ProjectFolders.IsHosted(Provider)
                ? "No media folder chosen yet. Choose one to see this presentation's media."
                : "No folder chosen yet. Choose one to see this presentation's media."
            : "Folder not found. Is Dropbox running?";
        string title = isUnset
            ? "Choose this presentation's media folder"
            : "Find this presentation's media folder";

        return new NextStepEntry(
            "folder",
            null,
            new NextStepText(
                "Media folder",
                title,
                why,
                "The media pool fills from this folder, and results are saved into it."));
    }

    /// <summary>
    /// Names the step for the hooks. When the presentation has no steps of its own, a guide step is named by its place in the default guide instead.
    /// </summary>
    private string KeyOf(NextStep step)
    {
        // Keys look like "folder", "link", "guide:…" or "<requirement kind>:<subject id in N
        // format>". They name a step for `PickedKey` and the unchanged note, and serve as the list
        // row key, so they must be unique within one list.
        return step.Kind switch
        {
            NextStepKind.Guide => Presentation.Steps.Count > 0
                ? $"guide:{step.Step!._id:N}"
                : $"guide:{GuideIndexOf(step.Step!)}",
            NextStepKind.Link => "link",
            _ => $"{step.Action!.Requirement.Kind}:{step.Action.Requirement.SubjectID:N}",
        };
    }

    private int GuideIndexOf(PresentationStep step)
    {
        IReadOnlyList<PresentationStep> steps = VideoProjectSteps.For(Presentation);
        for (int index = 0; index < steps.Count; index++)
        {
            bool isSame = Presentation.Steps.Count > 0
                ? steps[index]._id == step._id
                : steps[index].Title == step.Title;
            if (isSame)
            {
                return index;
            }
        }

        // An unmatched step falls back to index 0, the first guide step.
        return 0;
    }

    private void ShowBeat(NextStepEntry finished, Storyboard storyboard)
    {
        TakeTarget? target = finished.Step?.Target;
        MediaItem? result = null;
        if (target != null && TakeTargets.LinkedMediaID(storyboard, target) is { } resultID)
        {
            Handle!.MediaByID.TryGetValue(resultID, out result);
        }

        // Only the first generated shot made gets a clip and a line of its own; the rest show the result still.
        string? clipURL = null, line = null;
        // Only a shot image whose media item is present in the pool can give a clip.
        if (target != null && target.Kind == TakeTargetKind.ShotImage && result is { IsMissing: false })
        {
            List<Keyframe> generated = storyboard.Keyframes.Where(card => KeyframeMakings.Of(card) == KeyframeMaking.Generated).ToList();
            // The clip and line need exactly one generated shot besides this target. For example,
            // with two generated keyframes, one of them this target, the line reads "… 1 of 2
            // generated shots done."
            if (generated.Count(card => card._id != target.SubjectID) == 1 &&
                storyboard.Keyframes.FirstOrDefault(card => card._id == target.SubjectID) is { } made)
            {
                clipURL = Files.URLFor(result.RelativePath);
                line = $"Shot {made.ShotName()} is made. 1 of {generated.Count} generated shots done.";
            }
        }

        // Any earlier timer is disposed first, so an older beat's timer cannot end this beat
        // early.
        _beatTimer?.Dispose();
        bool isReference = finished.Step is { } wasStep && IsReference(wasStep);
        // A clip and a still never both show. The still is passed only when there is a target and
        // no clip was made.
        _beat = new Beat(
            finished.Text.Title,
            finished.Text.Unlocks,
            target != null && clipURL == null ? result : null,
            isReference,
            clipURL,
            clipURL == null ? null : MediaPaths.FileNameOf(result!.RelativePath),
            line);
        _announcement = "Done: " + finished.Text.Title + ".";
        // The due time is two seconds and the period is infinite, so the timer fires once. Its
        // callback runs off the renderer, so `DismissBeat` is marshalled back through
        // `InvokeAsync`.
        _beatTimer = Time.CreateTimer(_ => InvokeAsync(DismissBeat), null, BeatDuration, Timeout.InfiniteTimeSpan);
    }

    private void DismissBeat()
    {
        // Clicking the button also bubbles to the section, and the timer may fire after a click.
        // Only the first of these calls does anything; the rest return here.
        if (_beat == null)
        {
            return;
        }

        _beatTimer?.Dispose();
        _beatTimer = null;
        _beat = null;
        _announcement = _current == null ? null : "Now: " + _current.Text.Title + ".";
        _focusTitle = true;
        StateHasChanged();
    }

    private bool IsReference(NextStep step)
    {
        return step.Action?.Requirement.Kind is
            KeyframeRequirementKind.MissingReference or
            KeyframeRequirementKind.ReferenceSourceReplaced or
            KeyframeRequirementKind.ReferenceImageLost;
    }

    /// <summary>Whether this is a shot's one image, as opposed to a reference.</summary>
    private bool IsGenerated(NextStep step)
    {
        // A step counts as generated when it has a target, its source is not blocked-gone, it is
        // not a reference kind, and its requirement is `ReferenceSourceGone` or
        // `MissingShotImage`.
        return step.Target != null && !IsSourceGone(step) && !IsReference(step) &&
               step.Action?.Requirement.Kind is
                   KeyframeRequirementKind.ReferenceSourceGone or
                   KeyframeRequirementKind.MissingShotImage;
    }

    /// <summary>
    /// A blocked step whose source is gone. Its own words say what happened, so the waiting line is left out.
    /// </summary>
    private static bool IsSourceGone(NextStep step)
    {
        return step.Action?.Requirement is { Kind: KeyframeRequirementKind.ReferenceSourceGone, IsBlocked: true };
    }

    private string TimeOf(DateTimeOffset at)
    {
        // The time is shown in the local zone with invariant AM/PM, for example "3:07 PM".
        return TimeZoneInfo.ConvertTime(at, Time.LocalTimeZone)
            .ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture);
    }

    private RenderFragment Body(NextStepEntry entry)
    {
        return builder =>
        {
            NextStep? step = entry.Step;
            if (step == null)
            {
                builder.AddContent(0, FolderBody);
            }
            else if (step.Kind == NextStepKind.Guide)
            {
                builder.AddContent(1, GuideBody(step.Step!));
            }
            else if (step.Kind == NextStepKind.Link)
            {
                builder.AddContent(2, DrawnShotsBody(step));
            }
            else if (IsReference(step) && step.Target != null)
            {
                builder.AddContent(3, ReferenceBody(step));
            }
            else
            {
                builder.AddContent(4, ShotBody(step));
            }
        };
    }

    private RenderFragment FolderBody => builder =>
    {
        builder.OpenElement(168, "div");
        builder.OpenElement(169, "button");
        builder.AddAttribute(170, "type", "button");
        builder.AddAttribute(171, "id", "vp-next-choose-folder");
        builder.AddAttribute(172, "class", "vp-link-button");
        builder.AddAttribute(173, "data-folder-state", string.IsNullOrWhiteSpace(Presentation.ContentRootPath) ? "none" : "missing");
        builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowBrief.InvokeAsync()));
        builder.AddContent(175, "Choose it on the Brief tab");
        builder.CloseElement();
        builder.CloseElement();
    };

    private RenderFragment GuideBody(PresentationStep step) => builder =>
    {
        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "class", "vp-next-guide");

        if (!string.IsNullOrWhiteSpace(step.DoneWhen))
        {
            builder.OpenElement(178, "div");
            builder.AddMarkupContent(179, "<span class=\"vp-field-label\">Done when</span>");
            builder.OpenElement(180, "p");
            builder.AddAttribute(181, "class", "vp-next-donewhen");
            builder.AddContent(182, step.DoneWhen);
            builder.CloseElement();
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(step.Note))
        {
            builder.OpenElement(183, "div");
            builder.AddMarkupContent(184, "<span class=\"vp-field-label\">Note</span>");
            builder.OpenElement(185, "p");
            builder.AddAttribute(186, "class", "vp-next-donewhen");
            builder.AddContent(187, step.Note);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(188, "span");
        builder.AddAttribute(189, "class", "vp-step-done");
        builder.OpenElement(190, "input");
        builder.AddAttribute(191, "id", "vp-next-step-done");
        builder.AddAttribute(192, "class", "vp-step-check");
        builder.AddAttribute(193, "type", "checkbox");
        builder.AddAttribute(194, "checked", step.IsDone);
        builder.AddAttribute(195, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => GuideDoneChanged(step, e.Value is true)));
        builder.CloseElement();
        builder.AddMarkupContent(196, "<label for=\"vp-next-step-done\">Done</label>");
        builder.CloseElement();

        builder.OpenElement(199, "div");
        builder.OpenElement(200, "button");
        builder.AddAttribute(201, "type", "button");
        builder.AddAttribute(202, "id", "vp-next-open-steps-tab");
        builder.AddAttribute(203, "class", "vp-link-button");
        builder.AddAttribute(204, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnShowSteps.InvokeAsync()));
        builder.AddContent(205, "Open the Steps tab");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    };

    /// <summary>Each drawn shot's own row: what it needs, and the words to use it, ready for it when it is.</summary>
    private RenderFragment DrawnShotsBody(NextStep step) => builder =>
    {
        builder.OpenComponent<NextStepDrawnShots>(206);
        builder.AddComponentParameter(207, "Storyboard", Handle!.Storyboard);
        builder.AddComponentParameter(208, "KeyframeIDs", step.KeyframeIDs);
        builder.AddComponentParameter(209, "HeldIDs", Place.HeldLinkShotIDs);
        builder.AddComponentParameter(210, "MediaByID", Handle!.MediaByID);
        builder.AddComponentParameter(211, "ShotReturn", ShotReturn);
        builder.AddComponentParameter(212, "OnAskAgent", EventCallback.Factory.Create(this, AskAgent));
        builder.AddComponentParameter(213, "OnConfirmed", EventCallback.Factory.Create(this, OnOutside));
        builder.CloseComponent();
    };

    private RenderFragment ReferenceBody(NextStep step)
    {
        Storyboard storyboard = Handle!.Storyboard!;
        TakePrompt? prompt = TakePrompts.For(storyboard, step.Target, Handle.MediaByID.Values, Handle.ExtraPromptLines);
        // Without a prompt, the reference body renders nothing, not a half-filled block.
        if (prompt == null)
        {
            return _ => { };
        }

        // "reference" names the prompt file when no stem can be made.
        string stem = TakeFileNames.Stem(storyboard, step.Target, 1) ?? "reference";
        // A default callback is passed when revealing is unavailable, so the write row has nothing
        // to call.
        EventCallback<string> reveal = Handle.CanReveal ? EventCallback.Factory.Create<string>(this, Handle.Reveal) : default;

        return builder =>
        {
            builder.OpenElement(214, "div");
            builder.AddAttribute(215, "class", "vp-next-reference");

            builder.OpenElement(216, "div");
            builder.AddAttribute(217, "class", "vp-shot-prompt-block");
            builder.OpenComponent<CopyableBlock>(218);
            builder.AddComponentParameter(219, "Title", prompt.Title);
            builder.AddComponentParameter(220, "Text", prompt.Text);
            builder.AddComponentParameter(221, "BodyID", "vp-next-prompt");
            builder.AddComponentParameter(222, "OnCopied", EventCallback.Factory.Create(this, () => Copied(step)));
            builder.AddComponentParameter(223, "SendTarget", step.Target);
            builder.AddComponentParameter(224, "SendReferences", new Func<IReadOnlyList<ImagePromptReference>>(() => prompt.References));
            builder.CloseComponent();
            builder.CloseElement();

            builder.AddMarkupContent(226, "<p class=\"vp-hint\">Paste it into your image generator.</p>");

            builder.OpenComponent<PromptWriteRow>(227);
            builder.AddComponentParameter(228, "IDPrefix", "vp-next-write");
            builder.AddComponentParameter(229, "StoryboardID", storyboard._id);
            builder.AddComponentParameter(230, "FileName", PromptFileNames.ForReference(stem));
            builder.AddComponentParameter(231, "Text", new Func<string>(() => prompt.Text));
            builder.AddComponentParameter(232, "OnReveal", reveal);
            builder.CloseComponent();

            builder.OpenComponent<TakeBlock>(234);
            builder.AddComponentParameter(235, "Target", step.Target);
            builder.AddComponentParameter(236, "IDPrefix", "vp-next-take");
            builder.CloseComponent();

            builder.CloseElement();
        };
    }

    private RenderFragment ShotBody(NextStep step)
    {
        Storyboard storyboard = Handle!.Storyboard!;

        // A generated shot's one image can already be where it is read from - the same file the take block below looks for - in which case naming a nonexistent file to drop one into comes second, off to the side, instead of left over the top as though it were the thing to do now.
        Keyframe? card = CardOf(step);
        // A file already found where the take is read from turns "Open shot" into a secondary
        // button. The found take above then stands as the thing to look at.
        bool isFound = step.Target != null &&
                       IsGenerated(step) &&
                       ExpectedTakeFile.Match(storyboard, step.Target, Handle.MediaByID.Values.ToList()) != null;

        return builder =>
        {
            builder.OpenElement(237, "div");
            builder.AddAttribute(238, "class", "vp-next-shot");

            if (step.Target != null && IsGenerated(step))
            {
                builder.OpenComponent<TakeBlock>(239);
                builder.AddComponentParameter(240, "Target", step.Target);
                builder.AddComponentParameter(241, "IDPrefix", "vp-next-take");
                builder.AddComponentParameter(242, "FoundOnly", true);
                builder.CloseComponent();
            }

            if (card != null)
            {
                builder.OpenElement(243, "div");
                builder.OpenElement(244, "button");
                builder.AddAttribute(245, "type", "button");
                builder.AddAttribute(246, "id", "vp-next-open-shot");
                builder.AddAttribute(247, "class", "vp-btn" + (isFound ? "" : " vp-btn-primary"));
                builder.AddAttribute(248, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenShot(step, card)));
                builder.AddMarkupContent(249, "Open shot ");
                builder.AddContent(250, card.ShotName());
                builder.AddContent(251, ChevronRight);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        };
    }

    /// <summary>
    /// The shot whose storyboard page this step means to open: the first shot the step names, or null when the storyboard has no such shot.
    /// </summary>
    private Keyframe? CardOf(NextStep step)
    {
        Guid cardID = step.KeyframeIDs.FirstOrDefault();
        return Handle?.Storyboard?.Keyframes.FirstOrDefault(card => card._id == cardID);
    }

    /// <summary>The same shot a step's "Open shot" button opens, for a row that is not on one.</summary>
    private Keyframe? ShotOf(NextStep step)
    {
        // References and non-shot steps get no "Open shot" button in the list.
        if (step.Kind != NextStepKind.ShotAction || IsReference(step))
        {
            return null;
        }

        return CardOf(step);
    }

    private Task OpenShot(NextStep step, Keyframe card)
    {
        // Steps without an action open the shot with no section chosen.
        return Handle!.ShowShot(
            card._id,
            step.Action is { } action ? ShotSections.SectionOf(action.Requirement.Kind) : null,
            ShotReturn);
    }

    /// <summary>A key an element's id can contain - the dashes a step's target's id appears under, not the colons a key is joined with.</summary>
    private static string ElementKey(string key)
    {
        // For example, "MissingShotImage:<id>" becomes "MissingShotImage-<id>" inside the
        // "vp-next-after-open-" element id.
        return key.Replace(':', '-');
    }

    // Recalculate reads the storyboard again - into the handle, which the
    // page below renders from - so the next step is computed from what the
    // file holds now, instead of what it held when the project opened.
    private async Task Recalculate()
    {
        // This guards a second click arriving before the disabled button has rendered.
        if (Handle == null || _isRecalculating)
        {
            return;
        }

        // The key is captured before reading again, to tell afterwards whether the step changed.
        string? before = _current?.Key;
        _isRecalculating = true;
        // The old note and error are cleared up front, so a failed or changed result never shows
        // beside a stale one.
        _unchangedKey = null;
        _recalculateError = null;
        try
        {
            await Handle.ReadAgain();
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not read the storyboard and its media folder again.");
            _recalculateError = "Could not read the storyboard again: " + exception.Message;
            _announcement = _recalculateError;
            return;
        }
        finally
        {
            // `finally` runs on the failing path too, so the button re-enables even after the
            // catch returns.
            _isRecalculating = false;
        }

        // Clear the hook so the recomputed step is the first one with work left, not the one picked before.
        Place.PickedKey = null;
        Recompute();
        if (_beat != null)
        {
            // The beat after a shot is already telling what happened - a second line on the same Recalculate would only get in its way.
            return;
        }

        // The unchanged note shows only when a step was waiting before and the same key is still
        // first. Going from nothing to nothing says nothing.
        if (_current?.Key == before && before != null)
        {
            _unchangedKey = before;
            _announcement = UnchangedNote;
        }
        else
        {
            _announcement = _current == null ? null : "Now: " + _current.Text.Title + ".";
            // Focus moves only when there is a step title to move it to.
            _focusTitle = _current != null;
        }
    }

    private const string UnchangedNote = "Nothing has changed: this is still the next step, because what it needs is not done yet.";

    // The prompt was put somewhere, so the user has it.
    private async Task Copied(NextStep step)
    {
        TakeTarget? target = step.Target;
        if (target == null || Handle == null)
        {
            return;
        }

        try
        {
            await Handle.ChangeAndSave(storyboard =>
                NextStepMarks.Copied(storyboard, target, Time.GetUtcNow(), TakeSources.Of(storyboard, target)));
        }
        catch (Exception exception)
        {
            // A failed save of the copied mark is only logged. Copying itself already succeeded,
            // so the user sees no error.
            Logger.AddToErrorLog(exception, "Could not remember that a prompt was copied.");
        }
    }

    // Puts the step aside, so the next one with work left comes first.
    private async Task SetAside(NextStep step)
    {
        TakeTarget? target = step.Target;
        if (target == null || Handle == null)
        {
            return;
        }

        // The pick is cleared first, so the step set aside cannot stay current through a pick.
        Place.PickedKey = null;
        try
        {
            await Handle.ChangeAndSave(storyboard => NextStepMarks.SetAside(storyboard, target, true));
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not set a step aside.");
        }
    }

    /// <summary>
    /// Puts a step first to work on: with the rules, or one of the ones set
    /// aside after it.
    /// </summary>
    private async Task Pick(NextStepEntry entry)
    {
        // The pick is stored in `Place`, so it outlives this tab being unmounted when the same
        // `Place` is passed back.
        Place.PickedKey = entry.Key;
        _unchangedKey = null;

        // Bringing a step back to work on is what ends setting it aside.
        if (entry.Step is { IsSetAside: true } step && step.Target is { } target && Handle != null)
        {
            try
            {
                await Handle.ChangeAndSave(storyboard => NextStepMarks.SetAside(storyboard, target, false));
            }
            catch (Exception exception)
            {
                Logger.AddToErrorLog(exception, "Could not bring a step back.");
            }
        }

        // Picking ends any beat. Its timer may still fire, but `DismissBeat` then finds no beat
        // and returns.
        _beat = null;
        Recompute();
        _announcement = "Now: " + entry.Text.Title + ".";
        _focusTitle = true;
    }

    /// <summary>Leaves the chosen step and shows the next one.</summary>
    private void BackToRules()
    {
        Place.PickedKey = null;
        Recompute();
        _announcement = _current == null ? null : "Now: " + _current.Text.Title + ".";
        _focusTitle = true;
    }

    private async Task GuideDoneChanged(PresentationStep step, bool isDone)
    {
        // The index is taken before any defaults are written in. While the presentation still has
        // no steps, `GuideIndexOf` matches by title, as the key did.
        int index = GuideIndexOf(step);
        List<PresentationStep> steps = Presentation.Steps.Count > 0
            ? Presentation.Steps
            : Presentation.Steps = VideoProjectSteps.Defaults();
        // An index past the end is ignored rather than ticking the wrong step.
        if (index >= steps.Count)
        {
            return;
        }

        steps[index].IsDone = isDone;
        // The done date is the local calendar date, cleared again when the box is unticked.
        steps[index].DoneDate = isDone ? DateOnly.FromDateTime(Time.GetLocalNow().Date) : null;
        // The presentation is committed before recomputing, so the new list is computed from the
        // ticked step.
        await Loop.CommitNow();
        Recompute();
    }

    private async Task AskAgent()
    {
        Handle?.ShowChat();
        await Task.CompletedTask;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusTitle)
        {
            // The flag is cleared before the await, so a render during the call does not focus
            // twice.
            _focusTitle = false;
            await Script.Invoke("focusElement", "vp-next-title");
        }

        // The quick questions are reported only when they change.
        IReadOnlyList<string> prompts = PromptsFor(_current);
        // The first render always reports, because nothing was reported yet. After that, a list
        // with the same items in the same order is not sent again.
        if (_reportedPrompts != null && _reportedPrompts.SequenceEqual(prompts))
        {
            return;
        }

        _reportedPrompts = prompts;
        await OnPromptsChanged.InvokeAsync(prompts);
    }

    /// <summary>
    /// The question the chat offers about the step being worked on: the plan
    /// says what is next, and work on the storyboard may help with it.
    /// </summary>
    private IReadOnlyList<string> PromptsFor(NextStepEntry? entry)
    {
        // The general question is always first. A step-specific one is added only when the words
        // give one.
        List<string> prompts = ["What is the next step, and is its done-when true yet?"];
        if (entry?.Step != null && Handle?.Storyboard is { } storyboard)
        {
            string? prompt = NextStepWords.QuickPrompt(entry.Step, storyboard);
            if (prompt != null)
            {
                prompts.Add(prompt);
            }
        }

        return prompts;
    }

    private PresentationSaveLoop? _subscribedLoop;

    private void UnsubscribeLoop()
    {
        if (_subscribedLoop == null)
        {
            return;
        }

        _subscribedLoop.StateChanged -= OnOutside;
        _subscribedLoop.Reloaded -= OnReloaded;
        _subscribedLoop = null;
    }

    private void UnsubscribeHandle()
    {
        if (_subscribedHandle == null)
        {
            return;
        }

        _subscribedHandle.Changed -= OnOutside;
        _subscribedHandle = null;
    }

    public void Dispose()
    {
        // Handlers are removed, so the loop and handle stop calling into a disposed tab and do not
        // keep it reachable. The timer is disposed so it cannot fire afterwards.
        UnsubscribeLoop();
        UnsubscribeHandle();
        _beatTimer?.Dispose();
    }

    /// <summary>
    /// One step finished, for the one-time beat that shows which one it was and what it unlocked.
    /// </summary>
    /// <remarks>
    /// <paramref name="ClipURL"/> set means the pool has caught up with the file, so the beat can show the clip playing instead of a still frame, with <paramref name="ClipName"/> below it the way a pool card names its clip.
    /// </remarks>
    private sealed record Beat(string Title, string Unlocks, MediaItem? Result, bool IsReference, string? ClipURL, string? ClipName, string? Line);
}
