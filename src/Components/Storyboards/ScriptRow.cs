using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Components.Props;
using TELTATRO.VideoProducerContext.Blick.Forms;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/**
 * <summary>
 *  One shot's row in the Script editor's Breakdown view. The row head holds the shot's label (ScriptText.ShotLine), its "Cue in: ..." and "Cue out: ..." lines when the keyframe has them, and the chips for what the shot shows (PropChips). A text area for the shot's narration follows, and below it the "Overlay: ..." line when the keyframe has one.
 * </summary>
 * <param name="Storyboard">The storyboard the row's shot belongs to.</param>
 * <param name="Keyframe">The keyframe whose script to show.</param>
 * <param name="OnChanged">Raised with a copy of the keyframe that carries the typed narration and any settled title. It is raised once typing pauses and again when the text area is blurred.</param>
 */
public class ScriptRow : ComponentBase, IDisposable
{
    [Parameter, EditorRequired] public Storyboard   Storyboard { get; set; } = default!;
    [Parameter, EditorRequired] public Keyframe     Keyframe   { get; set; } = default!;
    [Parameter]                 public EventCallback<Keyframe> OnChanged { get; set; }

    /**
     * <summary>
     *  The IErrorLogger that records a narration save that fails after typing stopped.
     * </summary>
     */
    [Inject] private IErrorLogger Logger { get; set; } = default!;

    private TypedDraft? _typingOrNull;

    /// <summary>
    /// Created on first use; Dispose only touches it if it exists. The logged message names the
    /// keyframe id.
    /// </summary>
    private TypedDraft Typing => _typingOrNull ??= new TypedDraft(ex =>
        Logger.AddToErrorLog(
            ex,
            $"Could not save the narration of keyframe {Keyframe._id} after typing stopped.",
            LogMetaData.None));

    /** <summary> The narration as typed into the text area. </summary> */
    private string _narration = "";

    /** <summary> The shot this row last showed. Moving to another shot drops the pending typing and the settled title. </summary> */
    private Guid _boundID;

    /** <summary> The title settled for the shot, carried with the next narration send; null until one settles. </summary> */
    private string? _settledTitle;

    /** <summary> The narration as typed, for the editor to read. </summary> */
    public string Narration => _narration;

    /** <summary> The element id of a shot's narration text area - distinct per shot, for the label that captions it. </summary> */
    private string TextAreaID => TextAreaIDOf(Keyframe);

    /** <summary> A keyframe's narration text-area element id. </summary> */
    public static string TextAreaIDOf(Keyframe keyframe) => $"vp-script-{keyframe._id:N}";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "li");
        builder.AddAttribute(1, "class", "vp-script-row");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vp-script-row-head");

        builder.OpenElement(4, "label");
        builder.AddAttribute(5, "for", TextAreaID);
        builder.AddAttribute(6, "class", "vp-script-shot");
        builder.AddContent(7, ScriptText.ShotLine(Storyboard, Keyframe));
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Keyframe.CueIn))
        {
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "vp-script-cue");
            builder.AddContent(10, "Cue in: ");
            builder.AddContent(11, Keyframe.CueIn.Trim());
            builder.CloseElement();
        }

        if (!string.IsNullOrWhiteSpace(Keyframe.CueOut))
        {
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "vp-script-cue");
            builder.AddContent(14, "Cue out: ");
            builder.AddContent(15, Keyframe.CueOut.Trim());
            builder.CloseElement();
        }

        builder.OpenComponent<PropChips>(16);
        builder.AddComponentParameter(17, "Storyboard", Storyboard);
        builder.AddComponentParameter(18, "Keyframe", Keyframe);
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(20, "textarea");
        builder.AddAttribute(21, "id", TextAreaID);
        builder.AddAttribute(22, "class", "vp-input vp-textarea vp-script-narration");
        builder.AddAttribute(23, "rows", "2");
        builder.AddAttribute(24, "placeholder", "(no narration)");
        builder.AddAttribute(25, "value", _narration);
        builder.AddAttribute(26, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, Typed));
        builder.AddAttribute(27, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blurred));
        builder.CloseElement();

        if (!string.IsNullOrWhiteSpace(Keyframe.Overlay))
        {
            builder.OpenElement(28, "p");
            builder.AddAttribute(29, "class", "vp-script-overlay");
            builder.AddContent(30, "Overlay: ");
            builder.AddContent(31, Keyframe.Overlay.Trim());
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnParametersSet()
    {
        // A different shot starts clean: a settled title and pending typing from the previous shot
        // must not be sent with this one.
        if (Keyframe._id != _boundID)
        {
            _boundID = Keyframe._id;
            _settledTitle = null;
            Typing.Discard();
        }

        // matchesSaved holds when the card carries the typed narration and any settled title.
        // copyFromSaved puts the card's narration back in the text area and drops the settled
        // title. TypedDraft decides when to call it.
        Typing.Reconcile(
            matchesSaved:
                _narration == Keyframe.Narration &&
                (_settledTitle is null || _settledTitle == Keyframe.Title),
            copyFromSaved: () =>
            {
                _narration   = Keyframe.Narration;
                _settledTitle = null;
            });
    }

    private void Typed(ChangeEventArgs e)
    {
        // A null input value becomes an empty narration.
        _narration = e.Value?.ToString() ?? "";

        // InvokeAsync runs the send on the component's dispatcher, whatever thread the scheduled
        // callback runs on.
        Typing.Schedule(() => InvokeAsync(SendDraft));
    }

    private Task SendDraft()
    {
        // The draft is a copy, so the Keyframe parameter itself is not changed by typing.
        var draft = Keyframe.Copy();
        draft.Narration = _narration;

        // A settled title travels with the narration, so one send updates both.
        if (_settledTitle is not null)
        {
            draft.Title = _settledTitle;
        }

        return OnChanged.InvokeAsync(draft);
    }

    /** <summary>
     *  On blur, settle the shot's title and send what was typed (TypedDraft.FlushSettled).
     *  </summary>
     */
    private Task Blurred() => Typing.FlushSettled(
        settle: SettleTitle,
        save: () => InvokeAsync(SendDraft));

    /**
     * <summary>
     *  Copy the shot's pending edit, which has not been blurred out yet, onto its card. The pending narration and any settled title travel together.
     * </summary>
     */
    public Task FlushEdits() => _typingOrNull is {HasPendingEdit: true} ? Blurred() : Task.CompletedTask;

    /** <summary> Settle the shot's title (KeyframeTitles.SettleTitle) and hold it to carry in the next narration send; false when no title settles. </summary> */
    private bool SettleTitle()
    {
        // Settles from the text as typed and any title already settled, not from the card's older
        // values.
        var keyframe = Keyframe.Copy();
        keyframe.Narration = _narration;

        if (_settledTitle is not null)
        {
            keyframe.Title = _settledTitle;
        }

        // When no title settles, any earlier settled title is kept.
        if (KeyframeTitles.SettleTitle(keyframe) is false)
        {
            return false;
        }

        _settledTitle = keyframe.Title;

        return true;
    }

    public void Dispose() => _typingOrNull?.Dispose();
}
