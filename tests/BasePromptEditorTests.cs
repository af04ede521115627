/*
 * Drives the base prompt editor through BasePromptTab, a small host component that wires the
 * editor's callbacks to a StoryboardSaveLoop and a MediaPickFlow built over the harness's
 * Storyboard. Each test seeds the storyboard, calls Open, then acts on the markup as a user would,
 * with change and blur events, input and clicks. It then checks two things: the prompt that the
 * storyboard queries return after saving, and the composed text the editor shows. JS module calls
 * are watched through Module: copyText is set up to succeed, and focusElement calls are read back
 * to see where focus went. Open has to run before the tab renders, because the tab reads _loop and
 * _pick with no null check.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;
using TELTATRO.VideoProducerContext.Core.Media;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The Base prompt tab's jobs, through the base prompt editor as the workspace renders it: over
/// the open storyboard's base prompt and its media, typed edits going to a save loop over the
/// storyboard, the style reference picked in the workspace's picker and cleared through its list
/// change, all over the host's stand-ins.
/// </summary>
public sealed class BasePromptEditorTests : WorkspaceHarness
{
    /// <summary>
    /// Handed to the pick flow in Open. xUnit builds a new test object for each Fact, so no test
    /// shares this tracker with another.
    /// </summary>
    private readonly CurrentCardTracker _cards = new();
    /// <summary>
    /// Both stay null until Open sets them.
    /// </summary>
    private StoryboardSaveLoop? _loop;
    private MediaPickFlow? _pick;

    public BasePromptEditorTests()
    {
        // Answers every copyText call with true, so the copy button's interop call completes and
        // its argument is recorded for CopiesTheComposedBasePrompt.
        Module.Setup<bool>("copyText", _ => true).SetResult(true);
    }

    /// <summary>
    /// Opens the tab as the workspace does: a save loop and a pick flow over the storyboard on
    /// screen, and the editor inside the workspace's cascade.
    /// </summary>
    private async Task<IRenderedComponent<BasePromptTab>> Open()
    {
        // Awaited before the loop is built, so the loop and the later Saved reads start from the
        // storyboard as the test seeded it.
        await Save();
        _loop = new StoryboardSaveLoop(Storyboard, Service<IStoryboardCommands>(), Service<IStoryboardQueries>(),
            Service<IErrorLogger>(), time: Time);
        _pick = new MediaPickFlow(Service<IMediaItemQueries>(), Service<IMediaStyleStampCommands>(),
            Service<IMediaOverlayReconciler>(), Service<IFirstFrameImageWriter>(), Service<IErrorLogger>(), _cards);
        // Links the pick flow to this storyboard and loop. The style-reference test relies on a
        // picked image reaching the store through this link.
        _pick.Attach(Storyboard, _loop);
        // Passes this test object as Workspace, so the tab can reach _loop, _pick, Storyboard,
        // Media and the services.
        return RenderInWorkspace<BasePromptTab>(p => p.Add(x => x.Workspace, this));
    }

    /// <summary>
    /// Reads the stored record back through the queries rather than the in-memory Storyboard, so
    /// assertions see only what was saved. The ! relies on Open having saved the storyboard.
    /// </summary>
    private async Task<BasePrompt> Saved() => (await Service<IStoryboardQueries>().ByID(Storyboard._id))!.BasePrompt;

    /// <summary>The composed base prompt as the block beside the fields shows it.</summary>
    private static string Composed(IRenderedComponent<BasePromptTab> cut) =>
        cut.Find(".vp-base-prompt-output .vp-copyable-body").TextContent;

    /// <summary>Writes a field as a person does: the text changed, then the field left.</summary>
    private static async Task Write(IRenderedComponent<BasePromptTab> cut, string id, string text)
    {
        // Raises change, then blur, on the element with this id, in that order. The tests read the
        // stored prompt right after.
        await cut.Find($"#{id}").ChangeAsync(new() { Value = text });
        await cut.Find($"#{id}").BlurAsync(new());
    }

    /// <summary>Picks the file in the workspace's open picker and uses it.</summary>
    private static async Task PickInPicker(IRenderedComponent<BasePromptTab> cut, MediaItem file)
    {
        // Waits for the picker's option whose value is the file's RelativePath, because the dialog
        // renders only after the pick button's callback opens the flow. It then ticks that option.
        await cut.WaitForElement($"input[value='{file.RelativePath}']").ChangeAsync(new() { Value = true });
        await cut.Find(".files-picker-confirm").ClickAsync(new());
        // The dialog renders only while pick.Target is set, so its disappearance shows the pick
        // was taken and the flow closed.
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".files-picker")));
    }

    /// <summary>
    /// Collects the first argument of each focusElement call, in call order. Tests check the last
    /// one to see which field took focus after an action.
    /// </summary>
    private string[] Focused() =>
        [.. Module.Invocations["focusElement"].Select(invocation => (string)invocation.Arguments[0]!)];

    protected override void Dispose(bool disposing)
    {
        // Null-conditional because _loop is null when a test never calls Open.
        _loop?.Dispose();
        base.Dispose(disposing);
    }

    [Fact]
    public async Task CopiesTheComposedBasePrompt()
    {
        // Adds a character with an accent colour. With the colour rule left at its default, the
        // expected text below ends with ColourRules.Line, which the six-field test, with no
        // characters, does not get.
        Storyboard.CharacterSheets.Add(new CharacterSheet
        {
            Name = "Anna",
            Accent = new CharacterAccent { Colour = "#d7263d" },
        });
        var cut = await Open();

        await Write(cut, "bp-style", "Flat colours, thick ink lines.");
        await Write(cut, "bp-mood", "hopeful");

        // Style is placed as written, and Mood becomes "Mood: hopeful." in its own block. Blocks
        // are joined by a blank line.
        const string composed = "Flat colours, thick ink lines.\n\nMood: hopeful.\n\n" + ColourRules.Line;
        Assert.Equal(composed, Composed(cut));
        await cut.Find(".vp-base-prompt-output .vp-copy-button").ClickAsync(new());
        // Exactly one copyText call, and it carries the composed text unchanged.
        Assert.Equal([composed], Module.Invocations["copyText"].Select(invocation => (string)invocation.Arguments[0]!));
        Assert.Contains("Every image prompt for this storyboard starts with this block, word for word.", cut.Markup);
    }

    [Fact]
    public async Task WritesTheStyleSubjectActionSettingLightingAndMood()
    {
        var cut = await Open();
        // Before any field holds text, the output block shows this hint instead of a prompt.
        Assert.Contains("Fill any field and the composed prompt appears here, ready to copy.", cut.Markup);

        await Write(cut, "bp-style", "Soft pencil, pale washes");
        await Write(cut, "bp-subject", "A plumber and her van");
        await Write(cut, "bp-action", "Fixing a leak before dinner");
        await Write(cut, "bp-setting", "A small town in autumn");
        await Write(cut, "bp-lighting", "Late afternoon sun");
        await Write(cut, "bp-mood", "Cheerful");

        // All six fields were written one after another, each with its own change and blur, and
        // all six must be in the store.
        var saved = await Saved();
        Assert.Equal(
            ("Soft pencil, pale washes", "A plumber and her van", "Fixing a leak before dinner", "A small town in autumn",
                "Late afternoon sun", "Cheerful"),
            (saved.Style, saved.Subject, saved.Action, saved.Setting, saved.Lighting, saved.Mood));
        // Style keeps no added full stop ("Soft pencil, pale washes"). Subject through Mood each
        // become "Label: value." on their own line, in one block after a blank line.
        Assert.Equal("Soft pencil, pale washes\n\nSubject: A plumber and her van.\nAction: Fixing a leak before dinner.\n"
            + "Setting: A small town in autumn.\nLighting: Late afternoon sun.\nMood: Cheerful.", Composed(cut));
    }

    [Fact]
    public async Task MovesAStyleLikeSubjectIntoStyle()
    {
        // A style is seeded so the move below has to append to existing text rather than fill an
        // empty field.
        Storyboard.BasePrompt.Style = "Thick ink lines";
        var cut = await Open();
        // The move button is absent while Subject is empty.
        Assert.Empty(cut.FindAll("#bp-move-to-style"));

        // After a subject that reads like a style is written, the button is expected to be
        // present.
        await Write(cut, "bp-subject", "Watercolour illustration, muted");
        await cut.Find("#bp-move-to-style").ClickAsync(new());

        var saved = await Saved();
        // The subject is appended to the style after a newline, and Subject is left empty.
        Assert.Equal(("Thick ink lines\nWatercolour illustration, muted", ""), (saved.Style, saved.Subject));
        Assert.Empty(cut.FindAll("#bp-move-to-style"));
        // After the move, focus goes to the style field.
        Assert.Equal("bp-style", Focused().Last());
    }

    [Fact]
    public async Task PicksChangesAndClearsTheStyleReferenceImage()
    {
        // Two image files, so the test can pick one and then replace it with the other.
        var first = await AddFile("stills/earlier-video.png");
        var second = await AddFile("stills/poster.png");
        var cut = await Open();

        // Opens the pick flow for the style reference, so pick.Target is set and the tab renders
        // MediaPickerDialog.
        await cut.Find("#bp-style-pick").ClickAsync(new());
        await PickInPicker(cut, first);
        Assert.Equal(first._id, (await Saved()).StyleReferenceMediaItemID);
        // The caption shows the file name without its folder. WaitForAssertion lets the re-render
        // after the save catch up.
        cut.WaitForAssertion(() => Assert.Equal("earlier-video.png", cut.Find("#bp-style-reference .vp-shot-reference-caption").TextContent));

        // The change button opens the same picker again over the current reference.
        await cut.Find("#bp-style-change").ClickAsync(new());
        await PickInPicker(cut, second);
        Assert.Equal(second._id, (await Saved()).StyleReferenceMediaItemID);

        // Goes through OnClearStyleReference, which saves a null StyleReferenceMediaItemID through
        // loop.ChangeAndSave.
        await cut.Find("#bp-style-reference button[aria-label='Style reference: clear the image']").ClickAsync(new());

        Assert.Null((await Saved()).StyleReferenceMediaItemID);
        // With no reference, the pick button is back, and focus is moved onto it.
        Assert.NotNull(cut.Find("#bp-style-pick"));
        Assert.Equal("bp-style-pick", Focused().Last());
    }

    [Fact]
    public async Task SetsTheCameraTheNegativeAndTheDefaultVideoTool()
    {
        var cut = await Open();
        // The extra fields are not rendered until the toggle is clicked.
        Assert.Empty(cut.FindAll("#bp-more-body"));

        await cut.Find("#bp-more-toggle").ClickAsync(new());
        // The four camera fields get input events only, and just the lens field is blurred. All
        // four values are expected in the store after that single blur.
        cut.Find("#bp-shot").Input("Medium shot");
        cut.Find("#bp-angle").Input("Eye level");
        cut.Find("#bp-movement").Input("Slow push in");
        cut.Find("#bp-lens").Input("35mm");
        await cut.Find("#bp-lens").BlurAsync(new());
        await Write(cut, "bp-negative", "text, logos");
        cut.Find("#bp-video-made-with").Input("Veo 3");
        await cut.Find("#bp-video-made-with").BlurAsync(new());

        var saved = await Saved();
        Assert.Equal(("Medium shot", "Eye level", "Slow push in", "35mm"),
            (saved.CameraControl.ShotType, saved.CameraControl.Angle, saved.CameraControl.Movement, saved.CameraControl.Lens));
        Assert.Equal(("text, logos", "Veo 3"), (saved.Negative, saved.VideoMadeWith));
        // No style was written, so the composed text starts with the camera lines. VideoMadeWith
        // is saved but does not appear in the composed text.
        Assert.Equal("Shot type: Medium shot.\nAngle: Eye level.\nMovement: Slow push in.\nLens: 35mm.\n\nAvoid: text, logos.", Composed(cut));
    }

    [Fact]
    public async Task KeepsTheHeadroomWhenWhatIsTypedIsNotAWholeNumberAndLeavingTheBoxClearsTheError()
    {
        var cut = await Open();
        await cut.Find("#bp-more-toggle").ClickAsync(new());

        // 15 is a whole number, so the blur stores it.
        await cut.Find("#bp-headroom").InputAsync(new() { Value = "15" });
        await cut.Find("#bp-headroom").BlurAsync(new());
        Assert.Equal(15, (await Saved()).HeadroomPercent);

        // 12.5 is refused while typing. The error names the value still kept.
        await cut.Find("#bp-headroom").InputAsync(new() { Value = "12.5" });
        Assert.Equal("Headroom is a whole number of percent, 0 or more. 15% is kept.", cut.Find("#bp-headroom-error").TextContent);
        await cut.Find("#bp-headroom").BlurAsync(new());

        // After the blur, the box shows the kept 15 again, the store is unchanged, the error is
        // gone and aria-invalid is no longer "true".
        Assert.Equal("15", cut.Find("#bp-headroom").GetAttribute("value"));
        Assert.Equal(15, (await Saved()).HeadroomPercent);
        Assert.Empty(cut.FindAll("#bp-headroom-error"));
        Assert.NotEqual("true", cut.Find("#bp-headroom").GetAttribute("aria-invalid"));
    }

    [Fact]
    public async Task ChoosesTheColourRule()
    {
        Storyboard.BasePrompt.Style = "Thick ink lines";
        var cut = await Open();
        await cut.Find("#bp-more-toggle").ClickAsync(new());
        // Auto is the checked choice before anything is chosen.
        Assert.True(cut.Find("#bp-colour-rule-auto").HasAttribute("checked"));

        await cut.Find("#bp-colour-rule-on").ChangeAsync(new() { Value = true });

        Assert.Equal(ColourRuleMode.On, (await Saved()).ColourRule);
        // On adds ColourRules.Line after a blank line even with no characters on the storyboard.
        Assert.Equal("Thick ink lines\n\n" + ColourRules.Line, Composed(cut));

        await cut.Find("#bp-colour-rule-off").ChangeAsync(new() { Value = true });

        Assert.Equal(ColourRuleMode.Off, (await Saved()).ColourRule);
        // Off leaves only the style.
        Assert.Equal("Thick ink lines", Composed(cut));
    }

    /// <summary>
    /// The Base prompt tab as the workspace renders it: the editor over the storyboard's base
    /// prompt, edits to the save loop, the style reference picked in the workspace's picker and
    /// cleared as a list change saved through the loop.
    /// </summary>
    public sealed class BasePromptTab : ComponentBase
    {
        /// <summary>
        /// The test object itself, giving the tab its loop, pick flow, storyboard, media map and
        /// services.
        /// </summary>
        [Parameter, EditorRequired]
        public BasePromptEditorTests Workspace { get; set; } = null!;

        /// <summary>
        /// The editor is always rendered. The picker dialog is added only while the pick flow has a
        /// target. Sequence numbers are fixed literals, so each component and parameter keeps its
        /// own number from one render to the next.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var workspace = Workspace;
            // Set by Open before the tab is rendered.
            var loop = workspace._loop!;
            var pick = workspace._pick!;
            var storyboard = workspace.Storyboard;

            builder.OpenComponent<BasePromptEditor>(0);
            builder.AddComponentParameter(1, nameof(BasePromptEditor.Prompt), storyboard.BasePrompt);
            builder.AddComponentParameter(2, nameof(BasePromptEditor.Storyboard), storyboard);
            // The noun comes from the VideoProducerBlickOptions service through OwnerNoun.Of.
            builder.AddComponentParameter(3, nameof(BasePromptEditor.Noun), OwnerNoun.Of(workspace.Service<VideoProducerBlickOptions>()));
            builder.AddComponentParameter(4, nameof(BasePromptEditor.MediaByID), workspace.Media);
            // Edits go to loop.Edited, and a commit request goes to loop.CommitNow.
            builder.AddComponentParameter(5, nameof(BasePromptEditor.OnChanged), EventCallback.Factory.Create(this, loop.Edited));
            builder.AddComponentParameter(6, nameof(BasePromptEditor.OnCommitNow), EventCallback.Factory.Create(this, loop.CommitNow));
            // Opens the pick flow with a SetStyleReference target, Guid.Empty as its ID and an
            // empty second argument.
            builder.AddComponentParameter(7, nameof(BasePromptEditor.OnPickStyleReference), EventCallback.Factory.Create(this,
                () => pick.Open(new ImageTarget(DragDropKind.SetStyleReference, Guid.Empty), "")));
            builder.AddComponentParameter(8, nameof(BasePromptEditor.OnClearStyleReference), EventCallback.Factory.Create(this,
                () => loop.ChangeAndSave(changed => changed.BasePrompt.StyleReferenceMediaItemID = null)));
            builder.CloseComponent();

            // Cleared once the flow handles a pick or a cancel, which removes the dialog, as
            // PickInPicker waits for.
            if (pick.Target is not null)
            {
                builder.OpenComponent<MediaPickerDialog>(9);
                // One image at a time. ImagesOnly lets the flow's NonImageReason explain any
                // refusal.
                builder.AddComponentParameter(10, nameof(MediaPickerDialog.AllowMultiple), false);
                builder.AddComponentParameter(11, nameof(MediaPickerDialog.ImagesOnly), true);
                builder.AddComponentParameter(12, nameof(MediaPickerDialog.NonImageReason), pick.NonImageReason);
                // The picker opens in the storyboard's bin folder, where the harness's files are
                // added.
                builder.AddComponentParameter(13, nameof(MediaPickerDialog.StartFolder), storyboard.BinFolder);
                builder.AddComponentParameter(14, nameof(MediaPickerDialog.Title), "Pick an image");
                builder.AddComponentParameter(15, nameof(MediaPickerDialog.ConfirmVerb), "Use");
                // The dialog hands the chosen FileEntry list to pick.ImagePicked, which resolves
                // it against the attached storyboard.
                builder.AddComponentParameter(16, nameof(MediaPickerDialog.OnPicked),
                    EventCallback.Factory.Create<IReadOnlyList<FileEntry>>(this, pick.ImagePicked));
                builder.AddComponentParameter(17, nameof(MediaPickerDialog.OnCancel),
                    EventCallback.Factory.Create(this, () => pick.Cancel()));
                builder.CloseComponent();
            }
        }
    }
}
