/*
 * Keeps its own list of the presentation's steps. The rows edit that list in place. Every change
 * first writes the list back onto the presentation, then goes to the save loop, either as an edit
 * or as an immediate commit. It subscribes to the loop's save-state and reload events once for
 * each loop instance and re-reads the steps when a reload takes them. After a step is added or
 * removed, the next render moves focus through a script call. On disposal it detaches from the
 * loop and flushes it, logging any failure.
 */
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Presentations.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Presentations;

/// <summary>
/// The presentation's timeline: its <c>Steps</c>, the next one still to do, and a button to add a step.
/// </summary>
public class PresentationStepsEditor : ComponentBase, IAsyncDisposable
{
    public const string AddStepID = "vp-steps-add";
    public const string AllDone = "All steps done";

    [Parameter, EditorRequired] public PresentationSaveLoop Loop { get; set; } = default!;

    [Inject] private VideoProducerScript Script { get; set; } = default!;
    [Inject] private TimeProvider Time { get; set; } = default!;
    [Inject] private IErrorLogger Logger { get; set; } = null!;

    /// <summary>
    /// The loop whose events are currently handled, so a new Loop parameter can be told apart from
    /// the same one passed again.
    /// </summary>
    private PresentationSaveLoop? _subscribed;
    private List<PresentationStep> _steps = new();

    /// <summary>Where the next render puts the cursor: a new step's title, or the add button after a removal.</summary>
    private string? _focusAfterRender;

    private Presentation Presentation => Loop.Presentation;

    /// <summary>
    /// What to do next: the title of the first undone step, or "All steps done" when none are.
    /// </summary>
    public static string NextLine(PresentationStep? next)
        => next is null ? AllDone : $"Next: {next.Title.Trim()}";

    private string NextText
        => NextLine(_steps.FirstOrDefault(step => !step.IsDone));

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vp-brief vp-steps");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vp-brief-head");
        builder.AddMarkupContent(4, "<h2 class=\"vp-brief-title\">Steps</h2> ");
        builder.OpenComponent<SaveStatus>(5);
        builder.AddComponentParameter(6, "State", Loop.State);
        builder.AddComponentParameter(7, "SavedAt", Loop.SavedAt);
        builder.AddComponentParameter(8, "ErrorText", Loop.ErrorText);
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(9, " ");

        builder.OpenElement(10, "p");
        builder.AddAttribute(11, "id", "vp-steps-next");
        builder.AddAttribute(12, "class", "vp-steps-next");
        builder.AddContent(13, NextText);
        builder.CloseElement();
        builder.AddMarkupContent(14, " ");

        builder.OpenElement(15, "ol");
        builder.AddAttribute(16, "class", "vp-step-list");
        builder.AddAttribute(17, "aria-label", "Steps");
        foreach (var step in _steps)
        {
            builder.OpenElement(18, "li");
            // Keys each row by the step's id, so a row's component stays with its own step when
            // steps are added or removed around it.
            builder.SetKey(step._id);
            builder.OpenComponent<PresentationStepRow>(19);
            builder.AddComponentParameter(20, "Step", step);
            builder.AddComponentParameter(21, "IsOnlyStep", _steps.Count == 1);
            builder.AddComponentParameter(22, "OnChanged", EventCallback.Factory.Create(this, Changed));
            builder.AddComponentParameter(23, "OnCommitNow", EventCallback.Factory.Create(this, CommitNow));
            builder.AddComponentParameter(24, "OnDoneChanged",
                EventCallback.Factory.Create<bool>(this, isDone => DoneChanged(step, isDone)));
            builder.AddComponentParameter(25, "OnRemove", EventCallback.Factory.Create(this, () => Remove(step)));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(26, " ");

        builder.OpenElement(27, "div");
        builder.OpenElement(28, "button");
        builder.AddAttribute(29, "type", "button");
        builder.AddAttribute(30, "id", AddStepID);
        builder.AddAttribute(31, "class", "vp-btn vp-btn-tiny");
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddStep));
        builder.AddContent(33, "Add step");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // The parent re-rendering with the same loop must neither add the handlers twice nor
        // rebuild _steps, which would drop the list the rows are editing.
        if (ReferenceEquals(_subscribed, Loop))
        {
            return;
        }
        // Detaches from the previous loop first, so its events no longer reach this component.
        Unsubscribe();
        _subscribed = Loop;
        Loop.StateChanged += OnSaveStateChanged;
        Loop.Reloaded += OnReloaded;
        // ToList makes a separate list, so Presentation.Steps and _steps start out as different
        // objects until Adopt puts this one back.
        _steps = VideoProjectSteps.For(Presentation).ToList();
    }

    /// <summary>
    /// The loop may raise this outside the renderer's context, so the re-render is marshalled
    /// through InvokeAsync.
    /// </summary>
    private void OnSaveStateChanged() => InvokeAsync(StateHasChanged);

    private void OnReloaded(IReadOnlyList<string> taken)
    {
        // A reload names the properties it replaced; the local list is rebuilt only when Steps is
        // among them.
        if (taken.Contains(nameof(Presentation.Steps)))
        {
            _steps = VideoProjectSteps.For(Presentation).ToList();
        }
    }

    private void Unsubscribe()
    {
        if (_subscribed is null)
        {
            return;
        }
        _subscribed.StateChanged -= OnSaveStateChanged;
        _subscribed.Reloaded -= OnReloaded;
    }

    /// <summary>The rows edit the list in place, so it may have been replaced; put it back before saving.</summary>
    private void Adopt()
    {
        // Assigns only when the presentation holds some other list, for example the original one
        // that _steps was copied from.
        if (!ReferenceEquals(Presentation.Steps, _steps))
        {
            Presentation.Steps = _steps;
        }
    }

    private void Changed()
    {
        Adopt();
        Loop.Edited();
    }

    private Task CommitNow()
    {
        Adopt();
        return Loop.CommitNow();
    }

    private Task DoneChanged(PresentationStep step, bool isDone)
    {
        step.IsDone = isDone;
        // Ticking stamps today's local date from the injected TimeProvider; unticking clears the
        // date. The change is committed at once rather than marked as edited.
        step.DoneDate = isDone ? DateOnly.FromDateTime(Time.GetLocalNow().Date) : null;
        return CommitNow();
    }

    private async Task AddStep()
    {
        var step = new PresentationStep { _id = Guid.NewGuid() };
        _steps.Add(step);
        await CommitNow();
        // Set after the commit; the render that follows the click handler then lets
        // OnAfterRenderAsync focus the new row's title, whose id is the row prefix plus "title".
        _focusAfterRender = PresentationStepRow.PrefixOf(step) + "title";
    }

    private async Task Remove(PresentationStep step)
    {
        // At least one step always stays; with one left, removing does nothing.
        if (_steps.Count <= 1)
        {
            return;
        }
        _steps.Remove(step);
        await CommitNow();
        _focusAfterRender = AddStepID;
        // Queues a render so that OnAfterRenderAsync runs and moves focus to the add button.
        StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusAfterRender is not { } id)
        {
            return;
        }
        // Cleared before the call, so later renders do not move focus again.
        _focusAfterRender = null;
        await Script.Invoke("focusElement", id);
    }

    public async ValueTask DisposeAsync()
    {
        Unsubscribe();
        try
        {
            // Saves anything still pending as the editor goes away. A failure is logged rather
            // than thrown out of disposal.
            await Loop.Flush();
        }
        catch (Exception error)
        {
            Logger.AddToErrorLog(error,
                "Could not save a presentation's steps while leaving them.");
        }
    }
}
