/*
 * Renders one scene's card as a hand-built Blazor render tree. The card holds a heading with a
 * card count, a number field, a title, a story-line select, line and picture text areas, and
 * people, place and gesture inputs, all given ids from one prefix. Text inputs write straight onto
 * the shared Scene through binders that then call Edited, and a changed story line is set and then
 * awaited through Commit. The number instead goes through _numberText: it is checked on change
 * against OtherNumbers and CardNumbers, and only a valid, different number reaches OnRenumber,
 * while OnParametersSet refreshes the text once the saved number moves. Removal opens a
 * ConfirmDialog, and OnRemove runs only after it is confirmed.
 */
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// One scene's details in the Details card, edited in place like every
/// other record's head: the number and title are what appear in the
/// sheet's cards' headings and "Scene" column; the line and the picture
/// are what someone reads when they say what the scene is.
///
/// Text fields apply on blur; a select applies when it changes.
/// Removing asks first, in a dialog over the page.
/// </summary>
public class SceneEditor : BlurCommitEditor
{
    /// <summary>
    /// The binders and LineChanged assign to this object's properties directly, so edits land in
    /// the caller's instance before any callback runs; the `null!` default means the owner must
    /// always supply it.
    /// </summary>
    [Parameter, EditorRequired] public Scene Scene { get; set; } = null!;

    /// <summary>
    /// False for the empty scene that gives a scene its record and
    /// numbers an empty header - adding the record is the way it becomes
    /// a real scene, so there is nothing to remove yet.
    /// </summary>
    [Parameter] public bool IsRecord { get; set; }

    /// <summary>
    /// Only feeds the hint text and the removal message; nothing here checks it against
    /// CardNumbers.
    /// </summary>
    [Parameter] public int CardCount { get; set; }

    /// <summary>
    /// The numbers every other scene already has - empty scenes and
    /// records - so the number a scene takes is checked before the
    /// renumbering happens.
    /// </summary>
    [Parameter] public IReadOnlyList<int> OtherNumbers { get; set; } = Array.Empty<int>();

    /// <summary>
    /// The numbers the sheet's cards already use. A scene is not
    /// renumbered to one of them other than its own.
    /// </summary>
    [Parameter] public IReadOnlyList<int> CardNumbers { get; set; } = Array.Empty<int>();

    /// <summary>
    /// Receives the new number once it has been checked and differs from
    /// the scene's current one.
    /// </summary>
    [Parameter] public EventCallback<int> OnRenumber { get; set; }

    /// <summary>
    /// Raised only from the dialog's confirm, never straight from the Remove button.
    /// </summary>
    [Parameter] public EventCallback OnRemove { get; set; }

    /// <summary>
    /// The DOM prefix shared with this scene's heading in the sheet, so
    /// the editable title here and in the heading are the same field -
    /// id-keyed from the stable record id, not the slot, so no queue
    /// moves can mis-key it.
    /// </summary>
    public static string PrefixOf(Scene scene) => "scene-" + scene._id.ToString("N") + "-";

    /// <summary>
    /// Recomputed from the current Scene on every access, so the ids follow the record if a
    /// different Scene is passed in. Format "N" writes the Guid as 32 digits with no hyphens,
    /// giving ids such as the prefix plus "title" or "remove".
    /// </summary>
    private string Prefix => PrefixOf(Scene);
    /// <summary>
    /// Set by the Remove button and cleared by the dialog's cancel or after ConfirmRemove; while
    /// true the ConfirmDialog is part of the render tree.
    /// </summary>
    private bool _isRemoveOpen;
    /// <summary>
    /// The Scene.Number last copied into _numberText; OnParametersSet compares against it to tell a
    /// saved change from a re-render.
    /// </summary>
    private int _shownNumber;
    /// <summary>
    /// What the number input shows, which may be unparsed, half-typed text; it is written back to
    /// the saved number whenever a commit is refused.
    /// </summary>
    private string _numberText = "";
    /// <summary>
    /// Non-null shows the alert paragraph and points the input's aria-describedby at it; only a
    /// commit that passes every check sets it back to null.
    /// </summary>
    private string? _numberError;

    /// <summary>
    /// The story line choices: the empty value first, then each line in
    /// the order Core gives.
    /// </summary>
    private static readonly StoryLine[] Lines;

    /// <summary>
    /// Built once for the type: the zero value is placed first, then StoryLines.InOrder is spread
    /// after it, and each entry becomes one option in the select.
    /// </summary>
    static SceneEditor() =>
        Lines = [(StoryLine)0, .. StoryLines.InOrder];

    /// <summary>
    /// For example 0 gives "No cards yet", 1 gives "1 card" and 7 gives "7 cards".
    /// </summary>
    private string CardCountText => CardCount switch
    {
        0 => "No cards yet",
        1 => "1 card",
        var n => $"{n} cards",
    };

    /// <summary>
    /// Worked example for scene 4: with 1 card the tail reads "The card on scene 4 keeps the
    /// number.", and with 3 cards it reads "The 3 cards on scene 4 keep the number."
    /// </summary>
    private string RemoveMessage => CardCount == 0
        ? "The scene's title, line and picture are removed."
        : $"The scene's title, line and picture are removed. The {(CardCount == 1 ? "card" : $"{CardCount} cards")} on scene {Scene.Number} keep{(CardCount == 1 ? "s" : "")} the number.";

    /// <summary>
    /// Every call site uses a fixed sequence number, and the two branches of each condition use
    /// different ones, so the renderer's diff can match frames between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "article");
        builder.AddAttribute(1, "class", "vp-sheet-card vp-scene-card");
        // Names the article by the h3 below through the shared prefix plus "heading".
        builder.AddAttribute(2, "aria-labelledby", Prefix + "heading");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "vp-sheet-card-head");
        builder.OpenElement(5, "h3");
        builder.AddAttribute(6, "id", Prefix + "heading");
        builder.AddAttribute(7, "class", "vp-sheet-card-title");
        builder.AddContent(8, SceneRecords.Heading(Scene));
        builder.CloseElement();
        builder.AddMarkupContent(9, "\n        ");
        builder.OpenElement(10, "span");
        builder.AddAttribute(11, "class", "vp-hint");
        builder.AddContent(12, CardCountText);
        builder.CloseElement();
        // Only records can be removed; the button's id is also passed to the dialog as
        // ReturnFocusID.
        if (IsRecord)
        {
            builder.OpenElement(13, "button");
            builder.AddAttribute(14, "type", "button");
            builder.AddAttribute(15, "id", Prefix + "remove");
            builder.AddAttribute(16, "class", "vp-btn vp-btn-ghost vp-btn-tiny vp-btn-delete");
            builder.AddAttribute(17, "aria-label", "Remove " + SceneRecords.Heading(Scene));
            // Only opens the dialog; the event callback re-renders this component so the dialog
            // appears.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _isRemoveOpen = true; }));
            builder.AddContent(19, "Remove");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(20, "\n    ");

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "vp-scene-card-body");

        builder.OpenElement(23, "div");
        builder.AddAttribute(24, "class", "vp-scene-card-row");

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "class", "vp-field vp-scene-number");
        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "for", Prefix + "number");
        builder.AddContent(29, "Number");
        builder.CloseElement();
        // A record gets an editable number, and a scene that is not yet a record gets a read-only
        // one.
        if (IsRecord)
        {
            builder.OpenElement(30, "input");
            builder.AddAttribute(31, "id", Prefix + "number");
            builder.AddAttribute(32, "class", "vp-input");
            builder.AddAttribute(33, "type", "number");
            builder.AddAttribute(34, "min", "1");
            builder.AddAttribute(35, "step", "1");
            builder.AddAttribute(36, "inputmode", "numeric");
            // A null attribute value is left out of the rendered markup, so the input is described
            // only while an error is shown.
            builder.AddAttribute(37, "aria-describedby", _numberError == null ? null : Prefix + "number-error");
            // Bound to _numberText rather than Scene.Number, so typed or refused text stays
            // visible across re-renders caused by other fields.
            builder.AddAttribute(38, "value", _numberText);
            // Each keystroke only updates _numberText, and the checks run on change, when the
            // field is committed.
            builder.AddAttribute(39, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, NumberTyped));
            builder.AddAttribute(40, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, NumberCommitted));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(41, "input");
            builder.AddAttribute(42, "id", Prefix + "number");
            builder.AddAttribute(43, "class", "vp-input");
            builder.AddAttribute(44, "type", "number");
            // A bare attribute added with no value renders as a boolean attribute.
            builder.AddAttribute(45, "readonly");
            builder.AddAttribute(46, "value", Scene.Number);
            // Points at the hint paragraph, which is rendered in the non-record case unless an
            // error message is showing.
            builder.AddAttribute(47, "aria-describedby", Prefix + "number-hint");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(48, "\n            ");

        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "vp-field");
        builder.OpenElement(51, "label");
        builder.AddAttribute(52, "for", Prefix + "title");
        builder.AddContent(53, "Title");
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n                ");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "id", Prefix + "title");
        builder.AddAttribute(57, "class", "vp-input");
        builder.AddAttribute(58, "type", "text");
        builder.AddAttribute(59, "autocomplete", "off");
        builder.AddAttribute(60, "placeholder", "Such as Pattern before plateau");
        // Each text field pairs the same three parts: Blur on leaving, the formatted current
        // value, and an oninput binder.
        builder.AddAttribute(61, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(62, "value", BindConverter.FormatValue(Scene.Title));
        builder.AddAttribute(63, "oninput", TextBinder(value => Scene.Title = value, Scene.Title));
        // Marks the oninput handler as the one that updates "value", which keeps the rendered
        // value and the browser's text in step while typing, as @bind does.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n            ");

        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "vp-field vp-scene-line-field");
        builder.OpenElement(67, "label");
        builder.AddAttribute(68, "for", Prefix + "line");
        builder.AddContent(69, "Story line");
        builder.CloseElement();
        builder.AddMarkupContent(70, "\n                ");
        builder.OpenElement(71, "select");
        builder.AddAttribute(72, "id", Prefix + "line");
        builder.AddAttribute(73, "class", "vp-input");
        // Both the select's value and each option's value come from the enum's ToString, so the
        // current line matches its option and LineChanged can parse the text back.
        builder.AddAttribute(74, "value", Scene.StoryLine.ToString());
        builder.AddAttribute(75, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, LineChanged));
        // The option frames reuse sequence numbers 76 to 78 on every pass of the loop.
        foreach (var line in Lines)
        {
            builder.OpenElement(76, "option");
            builder.AddAttribute(77, "value", line.ToString());
            builder.AddContent(78, StoryLineNames.For(line));
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // An error takes the place of the hint, and at most one of the two paragraphs is rendered.
        if (_numberError != null)
        {
            builder.OpenElement(79, "p");
            builder.AddAttribute(80, "id", Prefix + "number-error");
            builder.AddAttribute(81, "class", "vp-form-error");
            builder.AddAttribute(82, "role", "alert");
            builder.AddContent(83, _numberError);
            builder.CloseElement();
        }
        else if (!IsRecord)
        {
            builder.OpenElement(84, "p");
            builder.AddAttribute(85, "id", Prefix + "number-hint");
            builder.AddAttribute(86, "class", "vp-hint");
            builder.AddContent(87, "The number the cards use. Type in any field to give this scene its record.");
            builder.CloseElement();
        }

        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "vp-field");
        builder.OpenElement(90, "label");
        builder.AddAttribute(91, "for", Prefix + "line-text");
        builder.AddContent(92, "Line");
        builder.CloseElement();
        builder.AddMarkupContent(93, "\n            ");
        builder.OpenElement(94, "textarea");
        builder.AddAttribute(95, "id", Prefix + "line-text");
        builder.AddAttribute(96, "class", "vp-input vp-textarea");
        builder.AddAttribute(97, "rows", "2");
        builder.AddAttribute(98, "placeholder", "The sentence this scene tells");
        builder.AddAttribute(99, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(100, "value", BindConverter.FormatValue(Scene.LineText));
        builder.AddAttribute(101, "oninput", TextBinder(value => Scene.LineText = value, Scene.LineText));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(102, "\n        ");

        builder.OpenElement(103, "div");
        builder.AddAttribute(104, "class", "vp-field");
        builder.OpenElement(105, "label");
        builder.AddAttribute(106, "for", Prefix + "picture");
        builder.AddContent(107, "Picture");
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n            ");
        builder.OpenElement(109, "textarea");
        builder.AddAttribute(110, "id", Prefix + "picture");
        builder.AddAttribute(111, "class", "vp-input vp-textarea");
        builder.AddAttribute(112, "rows", "2");
        builder.AddAttribute(113, "placeholder", "The one visual moment");
        builder.AddAttribute(114, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(115, "value", BindConverter.FormatValue(Scene.Picture));
        builder.AddAttribute(116, "oninput", TextBinder(value => Scene.Picture = value, Scene.Picture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n        ");

        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "vp-scene-card-row vp-scene-card-row-three");

        builder.OpenElement(120, "div");
        builder.AddAttribute(121, "class", "vp-field");
        builder.OpenElement(122, "label");
        builder.AddAttribute(123, "for", Prefix + "people");
        builder.AddContent(124, "People");
        builder.CloseElement();
        builder.AddMarkupContent(125, "\n                ");
        builder.OpenElement(126, "input");
        builder.AddAttribute(127, "id", Prefix + "people");
        builder.AddAttribute(128, "class", "vp-input");
        builder.AddAttribute(129, "type", "text");
        builder.AddAttribute(130, "autocomplete", "off");
        builder.AddAttribute(131, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(132, "value", BindConverter.FormatValue(Scene.People));
        builder.AddAttribute(133, "oninput", TextBinder(value => Scene.People = value, Scene.People));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(134, "\n            ");

        builder.OpenElement(135, "div");
        builder.AddAttribute(136, "class", "vp-field");
        builder.OpenElement(137, "label");
        builder.AddAttribute(138, "for", Prefix + "place");
        builder.AddContent(139, "Place");
        builder.CloseElement();
        builder.AddMarkupContent(140, "\n                ");
        builder.OpenElement(141, "input");
        builder.AddAttribute(142, "id", Prefix + "place");
        builder.AddAttribute(143, "class", "vp-input");
        builder.AddAttribute(144, "type", "text");
        builder.AddAttribute(145, "autocomplete", "off");
        builder.AddAttribute(146, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(147, "value", BindConverter.FormatValue(Scene.Place));
        builder.AddAttribute(148, "oninput", TextBinder(value => Scene.Place = value, Scene.Place));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(149, "\n            ");

        builder.OpenElement(150, "div");
        builder.AddAttribute(151, "class", "vp-field");
        builder.OpenElement(152, "label");
        builder.AddAttribute(153, "for", Prefix + "gesture");
        builder.AddContent(154, "Gesture or feeling");
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n                ");
        builder.OpenElement(156, "input");
        builder.AddAttribute(157, "id", Prefix + "gesture");
        builder.AddAttribute(158, "class", "vp-input");
        builder.AddAttribute(159, "type", "text");
        builder.AddAttribute(160, "autocomplete", "off");
        builder.AddAttribute(161, "onblur", EventCallback.Factory.Create<FocusEventArgs>(this, Blur));
        builder.AddAttribute(162, "value", BindConverter.FormatValue(Scene.Gesture));
        builder.AddAttribute(163, "oninput", TextBinder(value => Scene.Gesture = value, Scene.Gesture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        if (_isRemoveOpen)
        {
            // Rendered after the article, inside this component's tree, and only while
            // _isRemoveOpen is true.
            builder.OpenComponent<ConfirmDialog>(164);
            builder.AddComponentParameter(165, "Title", "Remove " + SceneRecords.Heading(Scene) + "?");
            builder.AddComponentParameter(166, "ConfirmLabel", "Remove scene");
            builder.AddComponentParameter(167, "IsDestructive", true);
            // Gives the dialog the Remove button's id to focus when it closes.
            builder.AddComponentParameter(168, "ReturnFocusID", Prefix + "remove");
            builder.AddComponentParameter(169, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemove));
            builder.AddComponentParameter(170, "OnCancel", EventCallback.Factory.Create(this, () => { _isRemoveOpen = false; }));
            // The message is passed as a fragment that builds its own content with its own
            // sequence number.
            builder.AddComponentParameter(171, "Message", (RenderFragment)(message => message.AddContent(172, RemoveMessage)));
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// CreateBinder turns the input's value into a string, and `current` supplies the existing
    /// value; the lambda stores the new text through `set` and returns Edited's task, so the event
    /// waits for it.
    /// </summary>
    private EventCallback<ChangeEventArgs> TextBinder(Action<string> set, string current) =>
        EventCallback.Factory.CreateBinder(this, value =>
        {
            set(value);
            return Edited();
        }, current);

    /// <summary>
    /// Runs after every parameter update; the text is replaced only when the saved number differs
    /// from the one last shown.
    /// </summary>
    protected override void OnParametersSet()
    {
        // The field shows the saved number while the owner is not typing
        // in it - a save from any other field must not throw away a
        // number in the middle of being typed.
        if (Scene.Number == _shownNumber)
        {
            return;
        }

        _shownNumber = Scene.Number;
        // Invariant culture keeps the number free of group separators, so int.TryParse in
        // NumberCommitted reads it back.
        _numberText = Scene.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void NumberTyped(ChangeEventArgs e)
    {
        // Held until the field is left, at which point it is checked and
        // either renumbers the scene or is refused - refused without
        // changing the record, and named in the field it stands in.
        _numberText = e.Value?.ToString() ?? "";
    }

    /// <summary>
    /// Checks run in order: parse and at least 1, then other scenes' numbers, then card numbers,
    /// then sameness. For scene 4 with OtherNumbers {2, 7} and CardNumbers {4, 5}: "0" or "x" is
    /// refused as not a whole number, "7" as already a record, "5" as used by cards, "4" clears any
    /// error and stops, and "6" calls OnRenumber(6).
    /// </summary>
    private async Task NumberCommitted(ChangeEventArgs e)
    {
        // Taken from the change event as well, so the value checked is the committed one even if
        // no input event came first.
        _numberText = e.Value?.ToString() ?? "";

        // NumberStyles.Integer allows surrounding spaces and a sign, so " 3 " parses to 3 and "-3"
        // parses but fails the lower bound; text that overflows int fails TryParse and gets the
        // same message.
        if (!int.TryParse(_numberText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var number) || number < 1)
        {
            _numberError = $"A scene number is a whole number from 1. Scene {Scene.Number} is kept.";
            _numberText = Scene.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return;
        }

        // Checked before the sameness test, so any number in OtherNumbers is refused, even one
        // equal to the current number.
        if (OtherNumbers.Contains(number))
        {
            _numberError = $"Scene {number} already has a record. Scene {Scene.Number} is kept.";
            _numberText = Scene.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return;
        }

        // The scene's own number is exempt, since the cards using it are this scene's own cards.
        if (number != Scene.Number && CardNumbers.Contains(number))
        {
            _numberError = $"Cards already use scene {number}. Scene {Scene.Number} is kept.";
            _numberText = Scene.Number.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return;
        }

        // Cleared before the same-number return, so retyping the current number after a refusal
        // removes the old message.
        _numberError = null;

        if (number == Scene.Number)
        {
            return;
        }

        // Scene.Number is not changed here: the new number comes back through the parameters, and
        // OnParametersSet then copies it into the field.
        await OnRenumber.InvokeAsync(number);
    }

    /// <summary>
    /// Reads the option's text back into the enum; text that does not parse, or the line the scene
    /// already has, returns without calling Commit.
    /// </summary>
    private async Task LineChanged(ChangeEventArgs e)
    {
        if (!Enum.TryParse<StoryLine>(e.Value?.ToString(), out var line) || line == Scene.StoryLine)
        {
            return;
        }

        Scene.StoryLine = line;
        // Runs only after the new line has been stored on Scene.
        await Commit();
    }

    /// <summary>
    /// The dialog stays open while OnRemove is awaited and is closed only after it completes.
    /// </summary>
    private async Task ConfirmRemove()
    {
        await OnRemove.InvokeAsync();
        _isRemoveOpen = false;
    }
}
