/*
 * Tests the story editor through StoryTab, which wires it as the workspace does: OnChanged marks
 * the save loop edited, OnCommitNow commits it, and OnListChange passes a storyboard change to
 * ChangeAndSave. Tests add scenes and shots in memory, then OpenStoryTab stores the storyboard,
 * builds the loop and renders. Each test drives the editor by element ids made from
 * SceneEditor.PrefixOf and a field suffix, then checks the stored storyboard through Saved and
 * focus through the recorded focusElement calls. Events are awaited so queued save work finishes
 * before the checks.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Components.Storyboards;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Queries;

namespace TELTATRO.VideoProducerContext.Blick.Tests;

/// <summary>
/// The Story tab's jobs, through the story editor as the workspace draws it: over a storyboard
/// open in a save loop, its edits, commits and list changes saved through that loop, inside the
/// workspace's handle. Events are awaited, as the save loop leaves work queued on the renderer.
/// </summary>
public sealed class StoryEditorTests : WorkspaceHarness
{
    /// <summary>
    /// Built by OpenStoryTab and used by StoryTab's callbacks; disposed in Dispose.
    /// </summary>
    private StoryboardSaveLoop? _loop;

    /// <summary>Saves the storyboard as it stands and opens the Story tab over it in a save loop.</summary>
    private async Task<IRenderedComponent<StoryTab>> OpenStoryTab()
    {
        // Stores the storyboard as built in memory, so Saved finds it before the loop writes
        // anything.
        await Save();
        _loop = new StoryboardSaveLoop(Storyboard, Service<IStoryboardCommands>(), Service<IStoryboardQueries>(),
            Service<IErrorLogger>(), null, Time);
        return RenderInWorkspace<StoryTab>(p => p.Add(x => x.Workspace, this));
    }

    /// <summary>
    /// Reads the storyboard from the store, so asserts see what was saved, not the in-memory edits.
    /// </summary>
    private async Task<Storyboard> Saved() => (await Service<IStoryboardQueries>().ByID(Storyboard._id))!;

    /// <summary>
    /// Adds only in memory; OpenStoryTab stores it.
    /// </summary>
    private Scene AddScene(int number, string title = "", StoryLine line = StoryLine.Main, string lineText = "")
    {
        var scene = new Scene { Number = number, Title = title, StoryLine = line, LineText = lineText };
        Storyboard.Scenes.Add(scene);
        return scene;
    }

    /// <summary>
    /// A card on the given scene, numbered one past the current count; no scene record is added
    /// with it.
    /// </summary>
    private void AddShot(int sceneNumber) =>
        Storyboard.Keyframes.Add(new Keyframe { Sequence = Storyboard.Keyframes.Count + 1, SceneNumber = sceneNumber });

    /// <summary>
    /// The id prefix the editor gives every element of a scene's card.
    /// </summary>
    private static string P(Scene scene) => SceneEditor.PrefixOf(scene);

    /// <summary>Types into a field and leaves it, as a writer tabbing on.</summary>
    private static async Task TypeAndLeave(IRenderedComponent<StoryTab> cut, string selector, string text)
    {
        await cut.Find(selector).InputAsync(new ChangeEventArgs { Value = text });
        await cut.Find(selector).BlurAsync(new FocusEventArgs());
    }

    /// <summary>
    /// Clicks the element the selector finds.
    /// </summary>
    private static Task Press(IRenderedComponent<StoryTab> cut, string selector) =>
        cut.Find(selector).ClickAsync(new MouseEventArgs());

    /// <summary>
    /// First argument of each focusElement call, in call order, so Last is the latest focus.
    /// </summary>
    private string[] Focused() => [.. Module.Invocations["focusElement"].Select(call => (string)call.Arguments[0]!)];

    [Fact]
    public async Task ListsTheScenesOnEachOfTheFiveLinesAndTheLinesWithNone()
    {
        // The padded line text is shown trimmed.
        AddScene(3, "Pattern before plateau", StoryLine.Turn, "  The numbers stop climbing.  ");
        AddScene(1, "Morning", StoryLine.Opening);
        // An untitled scene is shown as "Scene 2".
        AddScene(2, line: StoryLine.Turn);
        // Left on the Main line, which is none of the five listed lines.
        AddScene(4, "Aside");
        var cut = await OpenStoryTab();

        var lines = cut.FindAll(".vp-story-line");
        Assert.Equal(["Opening", "Problem", "Turn", "Payoff", "Ending"], lines.Select(line => line.GetAttribute("data-line")));
        Assert.Equal(["Opening", "Problem", "Turn", "Payoff", "Ending"],
            lines.Select(line => line.QuerySelector(".vp-story-line-name")!.TextContent));
        Assert.Equal(["1 · Morning"], lines[0].QuerySelectorAll(".vp-story-line-scene").Select(name => name.TextContent));
        // Scenes on a line appear in number order, though scene 3 was added first.
        Assert.Equal(["Scene 2", "3 · Pattern before plateau"],
            lines[2].QuerySelectorAll(".vp-story-line-scene").Select(name => name.TextContent));
        Assert.Equal(["The numbers stop climbing."], lines[2].QuerySelectorAll(".vp-story-line-text").Select(text => text.TextContent));
        // The three lines with no scenes each show the same hint.
        Assert.Equal([StoryEditor.NoSceneOnLine, StoryEditor.NoSceneOnLine, StoryEditor.NoSceneOnLine],
            new[] { lines[1], lines[3], lines[4] }.Select(line => line.QuerySelector(".vp-hint")!.TextContent));
        Assert.DoesNotContain("Aside", cut.Find(".vp-story-lines").TextContent);
    }

    [Fact]
    public async Task AddsASceneUnderTheNextNumberAndGoesToItsTitle()
    {
        AddScene(1, "Morning");
        // A card on scene 3 with no record counts as a used number, so the new scene is 4, not 2.
        AddShot(3);
        var cut = await OpenStoryTab();

        await Press(cut, "#" + StoryEditor.AddSceneID);

        var saved = await Saved();
        Assert.Equal([1, 4], saved.Scenes.Select(scene => scene.Number));
        var added = saved.Scenes[1];
        Assert.Equal("Scene 4", cut.Find($"#{P(added)}heading").TextContent);
        // After adding, focus moves to the new scene's title field.
        Assert.Equal($"{P(added)}title", Focused().Last());
    }

    [Fact]
    public async Task WritesAScenesFieldsAndSavesEachAsItIsLeft()
    {
        var scene = AddScene(2);
        var cut = await OpenStoryTab();

        foreach (var (field, text) in new[]
                 {
                     ("title", "Pattern before plateau"), ("line-text", "The numbers stop climbing."),
                     ("picture", "A chart going flat"), ("people", "Anna"), ("place", "The office"),
                     ("gesture", "A shrug"),
                 })
        {
            // Each field is left before the next, so every one goes through its own blur.
            await TypeAndLeave(cut, $"#{P(scene)}{field}", text);
        }
        // The story line is a select, so it changes on change, without blur.
        await cut.Find($"#{P(scene)}line").ChangeAsync(new ChangeEventArgs { Value = nameof(StoryLine.Problem) });

        var saved = (await Saved()).Scenes.Single();
        Assert.Equal(
            ("Pattern before plateau", "The numbers stop climbing.", "A chart going flat", "Anna", "The office", "A shrug", StoryLine.Problem),
            (saved.Title, saved.LineText, saved.Picture, saved.People, saved.Place, saved.Gesture, saved.StoryLine));
        Assert.Equal("Scene 2 · Pattern before plateau", cut.Find($"#{P(scene)}heading").TextContent);
        // The new title and line show at once in the lines list.
        Assert.Equal(["2 · Pattern before plateau"], cut.FindAll("[data-line=Problem] .vp-story-line-scene").Select(name => name.TextContent));
    }

    [Fact]
    public async Task TypingInASceneTheCardsNameGivesItItsRecord()
    {
        AddShot(2);
        AddShot(2);
        var cut = await OpenStoryTab();
        // Two cards on scene 2 with no record still get a scene card, with the count in its header
        // and no delete button.
        var card = cut.Find(".vp-scene-card");
        Assert.Equal("2 cards", card.QuerySelector(".vp-sheet-card-head .vp-hint")!.TextContent);
        Assert.Null(card.QuerySelector(".vp-btn-delete"));
        // The prefix comes from aria-labelledby minus its "heading" suffix, since there is no
        // record to pass to P.
        var prefix = card.GetAttribute("aria-labelledby")![..^"heading".Length];

        await TypeAndLeave(cut, $"#{prefix}title", "Morning");

        // Typing a title creates a record carrying the cards' number.
        var saved = (await Saved()).Scenes.Single();
        Assert.Equal((2, "Morning"), (saved.Number, saved.Title));
        // The prefix is the same before and after the record exists, so ids stay stable.
        Assert.Equal(P(saved), prefix);
        Assert.NotNull(cut.Find($"#{prefix}remove"));
        Assert.Null(cut.Find($"#{prefix}number").GetAttribute("readonly"));
    }

    [Fact]
    public async Task RenumbersASceneAndItsCardsFollow()
    {
        var scene = AddScene(3, "Pattern before plateau");
        AddScene(5);
        AddShot(3);
        AddShot(5);
        AddShot(3);
        var cut = await OpenStoryTab();

        // Renumbering 3 to 7 moves the record and both cards on 3; the card on 5 stays.
        await cut.Find($"#{P(scene)}number").ChangeAsync(new ChangeEventArgs { Value = "7" });

        var saved = await Saved();
        // The stored list reads 5 then 7.
        Assert.Equal([(5, ""), (7, "Pattern before plateau")], saved.Scenes.Select(record => (record.Number, record.Title)));
        Assert.Equal([7, 5, 7], saved.Keyframes.Select(shot => shot.SceneNumber));
        Assert.Equal("Scene 7 · Pattern before plateau", cut.Find($"#{P(scene)}heading").TextContent);
        Assert.Equal("7", cut.Find($"#{P(scene)}number").GetAttribute("value"));
    }

    [Fact]
    public async Task RefusesANumberTheCardsOfAnotherSceneUse()
    {
        var scene = AddScene(3);
        AddShot(3);
        AddShot(4);
        var cut = await OpenStoryTab();

        // Scene 4 has a card but no record, so the number is refused with the message below.
        await cut.Find($"#{P(scene)}number").ChangeAsync(new ChangeEventArgs { Value = "4" });

        Assert.Equal("Cards already use scene 4. Scene 3 is kept.", cut.Find($"#{P(scene)}number-error").TextContent);
        // The field shows the kept number and nothing in the store changed.
        Assert.Equal("3", cut.Find($"#{P(scene)}number").GetAttribute("value"));
        Assert.Equal([3, 4], (await Saved()).Keyframes.Select(shot => shot.SceneNumber));
        Assert.Equal(3, (await Saved()).Scenes.Single().Number);
    }

    [Fact]
    public async Task RemovesASceneAfterItsConfirmAndItsCardsKeepTheNumber()
    {
        AddScene(1, "Morning");
        var scene = AddScene(2, "Pattern before plateau");
        AddShot(2);
        var cut = await OpenStoryTab();

        // Remove asks to confirm first, naming the scene and telling what happens to its card.
        await Press(cut, $"#{P(scene)}remove");
        Assert.Equal("Remove Scene 2 · Pattern before plateau?", cut.Find(".vp-modal-title").TextContent);
        Assert.Contains("The card on scene 2 keeps the number.", cut.Find(".vp-modal-card").TextContent);
        // Confirming removes only the record; the card on scene 2 keeps its number, and a card
        // titled just "Scene 2" remains.
        await Press(cut, ".vp-modal-card .vp-btn-danger");

        var saved = await Saved();
        Assert.Equal(["Morning"], saved.Scenes.Select(record => record.Title));
        Assert.Equal([2], saved.Keyframes.Select(shot => shot.SceneNumber));
        Assert.Empty(cut.FindAll(".vp-modal-card"));
        Assert.Equal(["Scene 1 · Morning", "Scene 2"], cut.FindAll(".vp-scene-card h3").Select(heading => heading.TextContent));
        // After removing, focus moves to the add-scene button.
        Assert.Equal(StoryEditor.AddSceneID, Focused().Last());
    }

    protected override void Dispose(bool disposing)
    {
        // The null check covers tests that fail before OpenStoryTab.
        _loop?.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// The Story tab as the workspace draws it: the story editor over the open storyboard, its
    /// edits marked in the save loop, its commits and list changes saved through it. The tab draws
    /// again after each of these, as the workspace does.
    /// </summary>
    private sealed class StoryTab : ComponentBase
    {
        [Parameter] public StoryEditorTests Workspace { get; set; } = null!;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            var w = Workspace;
            builder.OpenComponent<StoryEditor>(0);
            builder.AddComponentParameter(1, nameof(StoryEditor.Storyboard), w.Storyboard);
            // OnChanged only marks an edit; OnCommitNow saves it at once.
            builder.AddComponentParameter(2, nameof(StoryEditor.OnChanged), EventCallback.Factory.Create(this, () => w._loop!.Edited()));
            builder.AddComponentParameter(3, nameof(StoryEditor.OnCommitNow), EventCallback.Factory.Create(this, () => w._loop!.CommitNow()));
            // A list change arrives as an action on the storyboard, which the loop applies and
            // saves.
            builder.AddComponentParameter(4, nameof(StoryEditor.OnListChange),
                EventCallback.Factory.Create<Action<Storyboard>>(this, change => w._loop!.ChangeAndSave(change)));
            builder.CloseComponent();
        }
    }
}
