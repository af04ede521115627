/*
 * Shows one take target's made result, which is waiting, found under its expected file name, or
 * linked, and lets the reader link it by button, picker, drop or the list of takes, review it, or
 * try again with a note. OnParametersSetAsync attaches to the cascading workspace handle's Changed
 * and TakeDropped events and builds a TakeLinker for that handle. Refresh then rebuilds an
 * immutable TakeView from the storyboard and the handle's media map, and ExpectName asks the
 * linker to promise a file name. BuildRenderTree reads only that view and the flag fields. Every
 * way of linking ends in LinkFound, and TryAgain sets the retry state that Refresh turns back into
 * the Found or Waiting form with the prompt shown again.
 */
using TELTATRO.Common.Logging;
using TELTATRO.FilesContext.Core.Files;
using TELTATRO.FilesContext.Core.Stores;
using TELTATRO.VideoProducerContext.Blick.Components.Media;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Commands;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Queries;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Model;
using TELTATRO.VideoProducerContext.Blick.Display;
using TELTATRO.VideoProducerContext.Blick.Forms;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Media;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.VideoProducerContext.Blick.Components.Storyboards;

/// <summary>
/// The made result a step waits on, wherever that step's prompt is: the storyboard
/// page, a keyframe's edit form, or the Media tab's row for a reference image.
///
/// Before a made result exists it says the name to save it under. A file saved
/// under that name shows here as Found, ready to link; the reader may also pick
/// another file or drop one from the media pool onto it. Once a result is linked
/// the reader reviews it, and Try again keeps what was wrong with the take and
/// shows the prompt again beneath it. Where a step has several takes they are
/// listed, and any of them can be linked instead.
/// </summary>
public class TakeBlock : ComponentBase, IDisposable
{
    /// <summary>
    /// Until a handle arrives, OnParametersSetAsync returns before subscribing or refreshing, so
    /// _view stays null and the control renders nothing.
    /// </summary>
    [CascadingParameter]
    public StoryboardWorkspaceHandle? Handle { get; set; }

    // Time: The clock a draft clip's age is measured against.
    [Inject]
    private TimeProvider Time { get; set; } = null!;

    /// <summary>
    /// Used only once, in OnInitialized, to check which prompt sender the page registered.
    /// </summary>
    [Inject]
    private IServiceProvider Provider { get; set; } = null!;

    /// <summary>
    /// Every exception this control catches is written here, whether it came from linking,
    /// promising a name, or saving a note. Only some of them are also shown to the reader.
    /// </summary>
    [Inject]
    private IErrorLogger Logger { get; set; } = null!;

    /// <summary>
    /// Reconciler, Stamps, Takes, MediaItems, FileQueries and Files are handed together to each new
    /// TakeLinker. Only Takes is also called directly, by TryAgain.
    /// </summary>
    [Inject]
    private IMediaOverlayReconciler Reconciler { get; set; } = null!;

    [Inject]
    private IMediaStyleStampCommands Stamps { get; set; } = null!;

    [Inject]
    private IMediaTakeCommands Takes { get; set; } = null!;

    [Inject]
    private IMediaItemQueries MediaItems { get; set; } = null!;

    [Inject]
    private IFileQueries FileQueries { get; set; } = null!;

    [Inject]
    private IFileCommands Files { get; set; } = null!;

    /// <summary>
    /// When this value differs from the one last seen (_expectedFor), the retry state, the
    /// what-was-wrong form and the error are reset before the next Refresh.
    /// </summary>
    [Parameter, EditorRequired]
    public TakeTarget Target { get; set; } = null!;

    /// <summary>
    /// When true, the control renders only while in the Found form. Even then it hides the
    /// save-name row, the retry prompt, Pick another and the list of takes, leaving the found
    /// picture and Link it.
    /// </summary>
    [Parameter]
    public bool FoundOnly { get; set; }

    /// <summary>
    /// Raised only after a link succeeds and the view is refreshed, and before the busy flag
    /// clears. A failed link never raises it.
    /// </summary>
    [Parameter]
    public EventCallback OnLinked { get; set; }

    /// <summary>
    /// The prefix for the control's ids, so forms in several places on one page
    /// do not share ids, and each control stays associated with its label.
    /// </summary>
    [Parameter]
    public string IDPrefix { get; set; } = "vp-take";

    /// <summary>
    /// False where the page shows what a linked image was made with elsewhere;
    /// true shows it beneath a linked image here.
    /// </summary>
    [Parameter]
    public bool ShowMadeWith { get; set; } = true;

    /// <summary>
    /// The snapshot the render reads, rebuilt by Refresh. It is null when there is no storyboard or
    /// the target no longer exists in it.
    /// </summary>
    private TakeBlock.TakeView? _view;
    /// <summary>
    /// Bound to the what-was-wrong input on each keystroke. It is cleared only after TryAgain has
    /// saved it, not when the target changes.
    /// </summary>
    private string _whatWasWrong = "";
    /// <summary>
    /// The message from a failed reveal. Each new Reveal clears it first, so an old failure does
    /// not linger beside a new attempt.
    /// </summary>
    private string? _revealNotice;
    /// <summary>
    /// Set by whichever send button last reported why it cannot send, and null when it can. The
    /// retry block and the draft row share this one field.
    /// </summary>
    private string? _clipReason;
    /// <summary>
    /// The target seen on the last parameter pass. Per-target state resets only when the target
    /// actually changes, not on every re-render from the parent.
    /// </summary>
    private TakeTarget? _expectedFor;
    /// <summary>
    /// Filled as a side effect of RetryPromptFor for keyframes only. The retry send button reads it
    /// through a function when it sends.
    /// </summary>
    private IReadOnlyList<string> _retrySoundRemoved = Array.Empty<string>();
    /// <summary>
    /// While true, Link it, Show the prompt again and every take button are disabled. LinkFound and
    /// TryAgain set it for the length of their saves.
    /// </summary>
    private bool _isBusy;
    /// <summary>
    /// The picker dialog is rendered only while this is true. Picked and ClosePicker both clear it.
    /// </summary>
    private bool _isPicking;
    /// <summary>
    /// Whether the what-was-wrong form under a linked result is open. Toggling it changes nothing
    /// stored.
    /// </summary>
    private bool _isTryingAgain;
    /// <summary>
    /// Set after a note is saved. While true, Refresh ignores the linked result, so the form
    /// becomes Found or Waiting and the retry prompt is built. A successful link or a change of
    /// target clears it.
    /// </summary>
    private bool _isRetrying;
    /// <summary>
    /// Fixed once in OnInitialized. ClipShot, the Sends as hint and the draft-age hints all depend
    /// on it.
    /// </summary>
    private bool HasClipSender { get; set; }
    /// <summary>
    /// The text in the error region. A new link or try again clears it first, and TakeReviewPanel
    /// can also set it through its ErrorChanged callback.
    /// </summary>
    private string? _error;
    /// <summary>
    /// The handle whose events are attached. It is compared by reference, so a new handle instance,
    /// even an equal one, causes a resubscription.
    /// </summary>
    private StoryboardWorkspaceHandle? _subscribed;
    /// <summary>
    /// Rebuilt each time the subscription moves to a new handle, so the linker always works against
    /// the handle whose events are attached.
    /// </summary>
    private TakeLinker? _linker;

    /// <summary>
    /// A reference takes a square picture, a keyframe a wide one.
    /// </summary>
    private bool IsReference
    {
        get
        {
            // Picture, Character, Place and Thing count as references. Keyframe, KeyframeImage and
            // any other kind fall to the default and count as wide keyframe pictures.
            switch (Target.Kind)
            {
                case TakeTargetKind.Picture:
                case TakeTargetKind.Character:
                case TakeTargetKind.Place:
                case TakeTargetKind.Thing:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>
    /// Whether the step takes an image, so the file picker shows only images.
    /// </summary>
    private bool IsImageTarget => TakeFileNames.KindOf(Target.Kind) == FileKind.Image;

    /// <summary>
    /// Only a clip take sends, and only where the page gave it a clip service, so
    /// a reference passes none.
    /// </summary>
    private Keyframe? ClipShot
    {
        get
        {
            // Without a clip sender, or for any kind but Keyframe, there is no shot, so no clip
            // send button or Make it full button is rendered.
            if (Target.Kind != TakeTargetKind.Keyframe || !HasClipSender)
            {
                return null;
            }
            var storyboard = Handle?.Storyboard;
            // Finds the keyframe whose id equals the target's subject id. A missing storyboard or
            // a deleted shot gives null.
            return storyboard?.Keyframes.FirstOrDefault(shot => shot._id == Target.SubjectID);
        }
    }

    /// <summary>
    /// Whether the linked row is a draft clip, one that can still be made full.
    /// A full clip and a reference take carry none.
    /// </summary>
    private bool IsDraftClip(MediaItem? row)
    {
        // A null row or a row with no take gives false, as does any kind but Keyframe, even if its
        // take is marked draft.
        return Target.Kind == TakeTargetKind.Keyframe && row?.Take is { IsDraft: true };
    }

    /// <summary>
    /// Shown as the drop zone's refusal text and as the picker's reason for a non-image. Only the
    /// wording differs between references and the rest.
    /// </summary>
    private string? DropRefusal => IsReference ? "Reference images must be images" : "Keyframes take images";

    /// <summary>
    /// Rendered before the file name in the Found status line.
    /// </summary>
    private RenderFragment Dash =>
        __builder2 =>
        {
            // The name-needed dash, a rounded stroke, its size and colour
            // following the text around it.
            __builder2.AddMarkupContent(251, "<svg class=\"vp-needs-glyph\" aria-hidden=\"true\" focusable=\"false\" width=\"1em\" height=\"1em\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\"><path d=\"M4 8h8\"></path></svg>");
        };

    /// <summary>
    /// GetService returns null when no image prompt sender is registered, and the type test then
    /// gives false. A sender that sends images but not clips also gives false, so ClipShot returns
    /// null and no clip send buttons appear.
    /// </summary>
    protected override void OnInitialized()
    {
        // Only a page that provides a clip sender lets this control send clips
        // or speak of a draft at all.
        HasClipSender = Provider.GetService(typeof(IImagePromptSender)) is IClipPromptSender;
    }

    /// <summary>
    /// The order matters: subscribe first, then reset per-target state, then Refresh, then
    /// ExpectName. ExpectName reads _view.Form, which Refresh has just rebuilt.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        var handle = Handle;
        if (handle is null)
        {
            return;
        }

        // Moving to another handle detaches both handlers from the old one before attaching to the
        // new one, and builds a linker for the new one. Otherwise the old handle would keep
        // calling this control.
        if (!ReferenceEquals(_subscribed, handle))
        {
            Unsubscribe();
            _subscribed = handle;
            handle.Changed += OnChanged;
            handle.TakeDropped += OnDropped;
            _linker = new TakeLinker(Files, FileQueries, MediaItems, Takes, Stamps, Reconciler, handle, Logger);
        }

        // Only the retry flag, the try-again form and the error reset here. The note text, the
        // clip reason and any reveal notice carry over to the new target.
        if (_expectedFor != Target)
        {
            _expectedFor = Target;
            _isRetrying = false;
            _isTryingAgain = false;
            _error = null;
        }

        // Refresh runs on every parameter pass, not only on a change, so a parent re-render also
        // picks up changes to the media map.
        Refresh();
        await ExpectName();
    }

    /// <summary>
    /// Recomputes what the control shows from the storyboard and the media list.
    /// </summary>
    private void Refresh()
    {
        // A target removed from the storyboard yields no view, and the whole control then renders
        // empty.
        var storyboard = Handle?.Storyboard;
        if (storyboard is null || !TakeTargets.Exists(storyboard, Target))
        {
            _view = null;
            return;
        }

        // Copied to a list once, so the match, the expected name, the takes and the retry prompt
        // all see the same rows.
        var rows = Handle!.MediaByID.Values.ToList();

        // The linked row counts only while its file is on disk, and not while
        // the reader is trying again.
        var linkedID = TakeTargets.LinkedMediaID(storyboard, Target);
        // A linked id with no row in the media map gives no linked row at all. In that case the
        // Waiting form shows no missing-file notice, because that notice needs the row.
        var linked = linkedID is { } id && Handle.MediaByID.TryGetValue(id, out var row) ? row : null;
        var isLinked = linked is not null && !linked.IsMissing;

        TakeForm form;
        MediaItem? found;
        // For example, while the reader is trying again and a file has already been saved under
        // the expected name, Match finds it and the form is Found, even though an older result is
        // still linked.
        if (isLinked && !_isRetrying)
        {
            form = TakeBlock.TakeForm.Linked;
            found = null;
        }
        else
        {
            found = ExpectedTakeFile.Match(storyboard, Target, rows);
            form = found is not null ? TakeBlock.TakeForm.Found : TakeBlock.TakeForm.Waiting;
        }

        // The expected name is read with a predicate that rejects every row, and null becomes "".
        // For "keyframes/shot-03.png" the file is "shot-03.png" and the shown path is
        // "keyframes\shot-03.png". A name with no slash is used as it stands for both.
        var expected = ExpectedTakeFile.Name(storyboard, Target, rows, _ => false) ?? "";
        string file;
        if (expected.Contains('/'))
        {
            file = expected.Substring(expected.LastIndexOf('/') + 1);
        }
        else
        {
            file = expected;
        }
        // Set only when the linked row exists in the media map but its file is gone from disk.
        // That is the case the Waiting form's missing-file notice reports.
        var missingLinkedName = linked is { IsMissing: true } ? MediaPaths.FileNameOf(linked.RelativePath) : null;

        // Among the rows at this step's exact coordinates, in take order.
        var takeRows = rows
            .Where(candidate => candidate.Take?.Target == Target)
            .OrderBy(candidate => candidate.Take!.Number)
            .ToList();

        // Linked is set whenever the linked file is on disk, even while retrying and the form is
        // not Linked. Reveal and the reveal button therefore still point at the linked file during
        // a retry. RetryPrompt is built only while retrying.
        _view = new TakeView(
            form,
            found,
            isLinked ? linked : null,
            linkedID,
            missingLinkedName,
            expected.Replace('/', '\\'),
            file,
            TakeFileNames.StorePath(storyboard, TakeFileNames.Folder(Target.Kind)),
            takeRows,
            _isRetrying ? RetryPromptFor(storyboard, rows) : null);
    }

    /// <summary>
    /// The take's prompt as it stands now, for the Show the prompt again block:
    /// a keyframe's video prompt composed straight from the shot, with what was
    /// wrong with its takes, and any other take's prompt as the step gives it.
    /// </summary>
    private TakePrompt? RetryPromptFor(Storyboard storyboard, List<MediaItem> rows)
    {
        // Any kind but Keyframe takes its prompt as the step gives it, with the handle's extra
        // prompt lines, and _retrySoundRemoved is left untouched.
        if (Target.Kind != TakeTargetKind.Keyframe)
        {
            return TakePrompts.For(storyboard, Target, rows, Handle?.ExtraPromptLines);
        }

        // A shot deleted from the storyboard gives no retry prompt, so the retry block is not
        // rendered.
        var shot = storyboard.Keyframes.FirstOrDefault(shot => shot._id == Target.SubjectID);
        if (shot is null)
        {
            return null;
        }

        // The composed text gets the notes from every take at this target appended, and
        // VideoPromptSound.Finish then runs over the result.
        var composed = ComposedClipPrompt(shot);
        var withLessons = TakeLessons.Append(
            composed.Text,
            rows.Where(row => row.Take?.Target == Target));
        var prompt = VideoPromptSound.Finish(withLessons);
        // The two removed lists are merged, and duplicates are dropped without regard to case,
        // keeping the first spelling seen. Composed ["Music"] and finished ["music", "crowd"] give
        // ["Music", "crowd"].
        _retrySoundRemoved = composed.Removed
            .Concat(prompt.Removed)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // A keyframe's video prompt carries no image references. Its file names are already
        // written into the text by ComposedClipPrompt.
        return new TakePrompt(
            "Video prompt for " + PromptRecords.Shot(shot).Name,
            prompt.Text,
            Array.Empty<ImagePromptReference>());
    }

    /// <summary>
    /// The video prompt the shot's card composes, naming each attached image's file.
    /// </summary>
    private SoundSafePrompt ComposedClipPrompt(Keyframe shot)
    {
        // Reads the storyboard from the handle rather than taking it as an argument. It is called
        // from RetryPromptFor and, at send time, from the Make it full button.
        var storyboard = Handle!.Storyboard!;
        return KeyframePromptComposer.ComposeVideo(
            storyboard,
            shot,
            new KeyframeImageNames(
                ImageNameOf(shot.ImageMediaItemID),
                ImageNameOf(KeyframeEndImage.Of(storyboard, shot))),
            Handle.ExtraPromptLines);
    }

    /// <summary>
    /// A null id, an id not in the media map, and a row whose file is missing all give null, so the
    /// composer receives no name for that image.
    /// </summary>
    private string? ImageNameOf(Guid? mediaItemID)
    {
        if (mediaItemID is { } id && Handle!.MediaByID.TryGetValue(id, out var row) && !row.IsMissing)
        {
            return MediaPaths.FileNameOf(row.RelativePath);
        }
        return null;
    }

    /// <summary>
    /// The send button's reason it cannot send, shown beneath the prompt.
    /// </summary>
    private void ClipReasonChanged(string? reason)
    {
        // A null reason clears the message. Both send buttons report into this one field.
        _clipReason = reason;
    }

    /// <summary>
    /// Promises the name the result will arrive under, before it is saved. A
    /// linked step needs none, and a name a next-step mark already promised is
    /// left alone.
    /// </summary>
    private async Task ExpectName()
    {
        // There is nothing to promise with no view, with a linked result, or with no storyboard.
        if (_view is null || _view.Form == TakeBlock.TakeForm.Linked || Handle?.Storyboard is not { } storyboard)
        {
            return;
        }

        // A name already handed out when the prompt was sent stays the one
        // the result is saved under.
        if (NextStepMarks.Find(storyboard, Target)?.ExpectedFileName is { Length: > 0 })
        {
            return;
        }

        // A failure is only logged. The reader sees no error, and the control goes on rendering
        // with whatever name Refresh computed.
        try
        {
            await _linker!.Expect(Target);
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not promise a file name for a result.");
        }
    }

    private void OnChanged()
    {
        // The handle's event is marshalled onto the component's dispatcher through InvokeAsync,
        // and the task is not awaited. Refresh, then the name promise, then a re-render, in that
        // order, because ExpectName reads the new view.
        _ = InvokeAsync(async () =>
        {
            Refresh();
            await ExpectName();
            StateHasChanged();
        });
    }

    /// <summary>
    /// A made result dropped for this step links here, like any other link.
    /// </summary>
    private void OnDropped(TakeTarget target, MediaItem item)
    {
        // Several blocks on one page can share a handle. Each acts only on drops meant for its own
        // target and ignores the rest.
        if (target == Target)
        {
            _ = InvokeAsync(() => LinkFound(item));
        }
    }

    /// <summary>
    /// Links a result to the step, closes the retry and what-was-wrong forms,
    /// and tells the page.
    /// </summary>
    private async Task LinkFound(MediaItem row)
    {
        // The busy flag disables the link buttons while the link is in progress, and the error
        // from any earlier attempt is cleared.
        _isBusy = true;
        _error = null;
        try
        {
            await _linker!.Link(Target, row);
            // The retry and try-again state close only after Link succeeds. A failure leaves them
            // as they were, beside the error.
            _isRetrying = false;
            _isTryingAgain = false;
            // Recomputes the view from the handle at once, so the page's OnLinked handler runs
            // with this control already showing the new state.
            Refresh();
            await OnLinked.InvokeAsync();
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not link a result.");
            // The exception's message is shown to the reader, framed as "Could not link the file:
            // … . Try again."
            _error = "Could not link the file: " + exception.Message + ". Try again.";
        }
        finally
        {
            _isBusy = false;
            // The explicit re-render is needed because a drop reaches LinkFound through
            // InvokeAsync, not through a UI event callback, and nothing else would re-render after
            // it.
            StateHasChanged();
        }
    }

    private void OpenPicker()
    {
        // Shared by Pick another, Pick the file or image, and Change, and all three open the same
        // dialog.
        _isPicking = true;
    }

    private void ClosePicker()
    {
        _isPicking = false;
    }

    /// <summary>
    /// A picked file links through the media list's row for it; a file not yet
    /// in the list asks the reader to refresh the media pool.
    /// </summary>
    private async Task Picked(IReadOnlyList<FileEntry> files)
    {
        // The dialog closes first. An empty selection just closes it, and only the first file of a
        // selection is used.
        _isPicking = false;
        if (files.Count == 0)
        {
            return;
        }

        try
        {
            // The picked file must already have a row in the media list. A file on disk without
            // one gets the refresh-the-pool message instead of a link.
            var row = await _linker!.RowFor(files[0].RelativePath);
            if (row is null)
            {
                _error = "That file is not in the media list yet. Refresh the media pool and pick it again.";
                return;
            }

            // LinkFound has its own catch and error message, so this catch only sees failures from
            // RowFor.
            await LinkFound(row);
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not link a picked result.");
            _error = "Could not link the file: " + exception.Message + ". Try again.";
        }
    }

    /// <summary>
    /// The Try again button opens and closes the what-was-wrong form. Opening
    /// it does not touch the linked take.
    /// </summary>
    private void ToggleTryAgain()
    {
        // Opening and closing the form only flips this flag. Nothing is saved until Show the
        // prompt again runs TryAgain.
        _isTryingAgain = !_isTryingAgain;
    }

    /// <summary>
    /// The linked result was wrong: what the reader wrote about it is kept
    /// with the take, and the prompt comes back beneath it. A result that is
    /// not yet a take is made one first, so the note always has a take to
    /// stand on.
    /// </summary>
    private async Task TryAgain()
    {
        // Needs a linked row and a storyboard. With either missing, the button does nothing.
        if (_view?.Linked is not { } row || Handle?.Storyboard is null)
        {
            return;
        }

        _isBusy = true;
        _error = null;
        try
        {
            // The note is trimmed but may be empty, and an empty note is still saved.
            var note = _whatWasWrong.Trim();
            if (row.Take?.Target != Target)
            {
                // A result with no take at this step yet, or one taken for another record, becomes
                // the next numbered take at this step. It carries the note and no made time.
                var number = ExpectedTakeFile.NextNumber(Target, Handle!.MediaByID.Values);
                var take = new MediaTake(Target, number, note, null);
                // The whole take is set at once, with this target, the next number and the note. A
                // row that already had a take elsewhere loses that take.
                await Takes.SetTake(row._id, take);
            }
            else
            {
                // A row already taken at this step keeps its number and made time, and only its
                // note changes.
                await Takes.SetTakeNote(row._id, note);
            }

            // The note is cleared and retrying is set before the media reload, so any Refresh from
            // here on drops the Linked form and builds the retry prompt with the new note.
            _whatWasWrong = "";
            _isTryingAgain = false;
            _isRetrying = true;
            await Handle.ReloadMedia();
        }
        catch (Exception exception)
        {
            Logger.AddToErrorLog(exception, "Could not keep what was wrong with a take.");
            _error = "Could not save that: " + exception.Message + ". Try again.";
        }
        finally
        {
            // No explicit re-render is needed here, because the button's event callback re-renders
            // once TryAgain completes.
            _isBusy = false;
        }
    }

    // A take button's accessible name: its number, its file, and whether it
    // is the linked one.
    private static string TakeLabel(MediaItem row, bool isLinked)
    {
        // Only called for rows from TakeRows, which are filtered to rows with a take at this
        // target, so Take is present. Take 2 of "shot-03-b.png", not linked, reads "Take 2,
        // shot-03-b.png, link this take instead".
        return
        $"Take {row.Take!.Number}, {MediaPaths.FileNameOf(row.RelativePath)}{(isLinked ? ", linked" : ", link this take instead")}";
    }

    /// <summary>
    /// With no storyboard there is nothing to reveal.
    /// </summary>
    private async Task Reveal()
    {
        if (Handle?.Storyboard is not { } storyboard)
        {
            return;
        }

        _revealNotice = null;
        // Reveals the linked file when there is one, else the store folder for this kind of
        // result. This matches the button's "Reveal" versus "Reveal folder" label.
        var path = _view?.Linked?.RelativePath ?? TakeFileNames.StorePath(storyboard, TakeFileNames.Folder(Target.Kind));
        try
        {
            await Handle.Reveal(path);
        }
        catch (Exception exception)
        {
            // Any failure becomes a notice next to the button rather than an error in the shared
            // error region.
            _revealNotice = RevealNotShownException.Describe(exception);
        }
    }

    private void Unsubscribe()
    {
        // Both handlers are detached and _subscribed is cleared, so a later parameter pass
        // attaches again from scratch.
        if (_subscribed is not null)
        {
            _subscribed.Changed -= OnChanged;
            _subscribed.TakeDropped -= OnDropped;
            _subscribed = null;
        }
    }

    public void Dispose()
    {
        // Detaches from the handle, which may outlive this control, so its events stop reaching a
        // removed component.
        Unsubscribe();
    }

    /// <summary>
    /// Renders only from the _view snapshot and the flag fields, with no lookups of its own beyond
    /// ClipShot, Handle.CanReveal and the clock.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        var view = _view;
        // An absent view renders nothing. So does FoundOnly while the form is not Found, which
        // leaves no empty wrapper behind.
        if (view is null || (FoundOnly && view.Form != TakeBlock.TakeForm.Found))
        {
            return;
        }

        __builder.OpenElement(0, "div");
        // The root takes the prefix itself as its id, and every inner id is the prefix plus a
        // suffix.
        __builder.AddAttribute(1, "id", IDPrefix);
        __builder.AddAttribute(2, "class", "vp-take");

        // The name to save the result under, with copy and reveal.
        if (!FoundOnly)
        {
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "vp-take-save");
            // Only the Waiting form reads "When you make it, save it as". Found and Linked read
            // "Save it as".
            if (view.Form == TakeBlock.TakeForm.Waiting)
            {
                __builder.OpenElement(5, "span");
                __builder.AddAttribute(6, "id", IDPrefix + "-save-label");
                __builder.AddAttribute(7, "class", "vp-field-label");
                __builder.AddAttribute(8, "data-save-label", "once-made");
                __builder.AddContent(9, "When you make it, save it as");
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(10, "span");
                __builder.AddAttribute(11, "id", IDPrefix + "-save-label");
                __builder.AddAttribute(12, "class", "vp-field-label");
                __builder.AddAttribute(13, "data-save-label", "saved-name");
                __builder.AddContent(14, "Save it as");
                __builder.CloseElement();
            }

            __builder.OpenElement(15, "span");
            __builder.AddAttribute(16, "class", "vp-take-save-row");
            __builder.OpenElement(17, "code");
            __builder.AddAttribute(18, "id", IDPrefix + "-name");
            __builder.AddAttribute(19, "class", "vp-path-code");
            // Shows the whole expected path with backslashes, while the copy button copies only
            // the file name.
            __builder.AddContent(20, view.ExpectedPath);
            __builder.CloseElement();
            __builder.AddMarkupContent(21, " ");
            __builder.OpenComponent<CopyButton>(22);
            // Passed as a function, so the button reads the name from the view it was rendered
            // with when the reader presses it.
            __builder.AddComponentParameter(23, "Text", (Func<string>)(() => view.ExpectedFileName));
            __builder.AddComponentParameter(24, "AccessibleName", "Copy the file name");
            __builder.CloseComponent();
            // Reveal controls appear only where the handle says it can reveal. The notice beside
            // them shows the last failure, if any.
            if (Handle!.CanReveal)
            {
                __builder.OpenElement(25, "button");
                __builder.AddAttribute(26, "type", "button");
                __builder.AddAttribute(27, "id", IDPrefix + "-reveal");
                __builder.AddAttribute(28, "class", "vp-link-button");
                // Names which of the two paths Reveal will use: the linked file or the folder.
                __builder.AddAttribute(29, "data-reveal", view.Linked is null ? "folder" : "file");
                __builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Reveal));
                __builder.AddContent(31, view.Linked is null ? "Reveal folder" : "Reveal");
                __builder.CloseElement();
                __builder.AddMarkupContent(32, " ");
                __builder.OpenComponent<RevealNotice>(33);
                __builder.AddComponentParameter(34, "ID", IDPrefix + "-reveal-notice");
                __builder.AddComponentParameter(35, "Message", _revealNotice);
                __builder.CloseComponent();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        // The prompt shown again after Try again.
        if (_isRetrying && !FoundOnly && view.RetryPrompt is { } retryPrompt)
        {
            // Rendered only while retrying, outside FoundOnly, and when a retry prompt could be
            // built.
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "vp-shot-prompt-block");
            // A keyframe with a clip sender gets the clip send button as the block's trailing
            // action. Every other case gets a plain block with its own send target.
            var shot = ClipShot;
            if (shot is not null)
            {
                RenderFragment trailingActions = __builder2 =>
                {
                    __builder2.OpenComponent<SendClipToWeissButton>(43);
                    __builder2.AddComponentParameter(44, "ID", IDPrefix + "-prompt-send");
                    // The prompt text and the removed-sound list are read through functions when
                    // the button needs them, not fixed at render time.
                    __builder2.AddComponentParameter(45, "Text", (Func<string>)(() => retryPrompt.Text));
                    __builder2.AddComponentParameter(46, "SoundRemoved", (Func<IReadOnlyList<string>>)(() => _retrySoundRemoved));
                    __builder2.AddComponentParameter(47, "Shot", shot);
                    __builder2.AddComponentParameter(48, "Subject", "the video prompt for " + PromptRecords.Shot(shot).Name);
                    __builder2.AddComponentParameter(49, "ClipDisabledReasonChanged", EventCallback.Factory.Create<string>(this, ClipReasonChanged));
                    __builder2.CloseComponent();
                };

                __builder.OpenComponent<CopyableBlock>(38);
                __builder.AddComponentParameter(39, "Title", retryPrompt.Title);
                __builder.AddComponentParameter(40, "Text", retryPrompt.Text);
                __builder.AddComponentParameter(41, "BodyID", IDPrefix + "-prompt");
                __builder.AddAttribute(42, "TrailingActions", trailingActions);
                __builder.CloseComponent();
            }
            else
            {
                __builder.OpenComponent<CopyableBlock>(50);
                __builder.AddComponentParameter(51, "Title", retryPrompt.Title);
                __builder.AddComponentParameter(52, "Text", retryPrompt.Text);
                __builder.AddComponentParameter(53, "BodyID", IDPrefix + "-prompt");
                // A keyframe without a clip sender gets no send target, so its video prompt can be
                // copied but not sent from here.
                __builder.AddComponentParameter(54, "SendTarget", Target.Kind == TakeTargetKind.Keyframe ? null : Target);
                // The references are read through a function, giving the ones for the current
                // retry prompt, which is empty for a keyframe.
                __builder.AddComponentParameter(55, "SendReferences", (Func<IReadOnlyList<ImagePromptReference>>)(() => retryPrompt.References));
                __builder.CloseComponent();
            }
            __builder.CloseElement();

            // The hint follows the shot's clip quality: Draft shows "Sends as Draft", and any
            // other quality shows the full 1080p wording.
            if (HasClipSender && ClipShot is { } sendingShot)
            {
                var isDraft = sendingShot.ClipQuality == ClipQuality.Draft;
                __builder.OpenElement(56, "p");
                __builder.AddAttribute(57, "id", IDPrefix + "-sends-as");
                __builder.AddAttribute(58, "class", "vp-hint");
                __builder.AddAttribute(59, "data-sends-as", isDraft ? "draft" : "full");
                __builder.AddContent(60, isDraft ? "Sends as Draft" : "Sends as Full (1080p)");
                __builder.CloseElement();
                // The reason a clip cannot be sent, as last reported by a send button.
                if (_clipReason is not null)
                {
                    __builder.OpenElement(61, "p");
                    __builder.AddAttribute(62, "id", IDPrefix + "-prompt-clip-reason");
                    __builder.AddAttribute(63, "class", "vp-composed-write-reason");
                    __builder.AddContent(64, _clipReason);
                    __builder.CloseElement();
                }
            }
        }

        // The drop zone: found, waiting, or linked.
        __builder.OpenElement(65, "div");
        __builder.AddAttribute(66, "class", "vp-next-link");
        // The drop zone is keyed by this target, and the refusal text is the same as the picker's.
        __builder.AddAttribute(67, "data-drag-zone", DragZones.Take(Target));
        __builder.AddAttribute(68, "data-drag-accepts", "media");
        __builder.AddAttribute(69, "data-drag-refusal", DropRefusal);
        if (view.Form == TakeBlock.TakeForm.Found)
        {
            // Refresh sets Found only together with a matched row, so the row is present in this
            // form.
            var found = view.Found!;
            __builder.OpenElement(70, "div");
            // References show square pictures, and keyframes wide 16 / 9 ones.
            __builder.AddAttribute(71, "class", "vp-take-picture " + (IsReference ? "is-square" : "is-wide"));
            __builder.OpenComponent<MediaThumb>(72);
            __builder.AddComponentParameter(73, "RelativePath", found.RelativePath);
            __builder.AddComponentParameter(74, "Kind", found.Kind);
            __builder.AddComponentParameter(75, "AspectRatio", IsReference ? "1 / 1" : "16 / 9");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(76, " ");
            __builder.OpenElement(77, "p");
            __builder.AddAttribute(78, "id", IDPrefix + "-found");
            __builder.AddAttribute(79, "class", "vp-next-found");
            __builder.AddAttribute(80, "role", "status");
            __builder.AddContent(81, Dash);
            __builder.AddMarkupContent(82, " ");
            __builder.OpenElement(83, "span");
            __builder.AddContent(84, "Found: ");
            __builder.AddContent(85, MediaPaths.FileNameOf(found.RelativePath));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(86, " ");
            __builder.OpenElement(87, "div");
            __builder.AddAttribute(88, "class", "vp-take-actions");
            __builder.OpenElement(89, "button");
            __builder.AddAttribute(90, "type", "button");
            __builder.AddAttribute(91, "id", IDPrefix + "-link");
            __builder.AddAttribute(92, "class", "vp-btn vp-btn-primary");
            // Disabled while another link or save is in progress.
            __builder.AddAttribute(93, "disabled", _isBusy);
            // Links the matched row through the same path as every other link.
            __builder.AddAttribute(94, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LinkFound(found)));
            __builder.AddContent(95, "Link it");
            __builder.CloseElement();
            if (!FoundOnly)
            {
                __builder.OpenElement(96, "button");
                __builder.AddAttribute(97, "type", "button");
                __builder.AddAttribute(98, "id", IDPrefix + "-pick");
                __builder.AddAttribute(99, "class", "vp-btn");
                __builder.AddAttribute(100, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPicker));
                __builder.AddMarkupContent(101, "Pick another…");
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        else if (view.Form == TakeBlock.TakeForm.Waiting)
        {
            // Only a linked row whose file is gone from disk gets this notice. A linked id missing
            // from the media map gets none.
            if (view.MissingLinkedName is { } missingName)
            {
                __builder.OpenElement(102, "p");
                __builder.AddAttribute(103, "id", IDPrefix + "-missing");
                __builder.AddAttribute(104, "class", "vp-form-error");
                __builder.AddAttribute(105, "role", "status");
                __builder.AddContent(106, "The linked file is not on disk: ");
                __builder.AddContent(107, missingName);
                __builder.AddContent(108, ". Put it back, or pick another.");
                __builder.CloseElement();
            }
            __builder.OpenElement(109, "div");
            __builder.AddAttribute(110, "class", "vp-take-actions");
            __builder.OpenElement(111, "button");
            __builder.AddAttribute(112, "type", "button");
            __builder.AddAttribute(113, "id", IDPrefix + "-pick");
            __builder.AddAttribute(114, "class", "vp-btn vp-btn-primary");
            __builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPicker));
            // References and keyframe images ask for an image; every other kind asks for a file.
            __builder.AddContent(116, IsReference || Target.Kind == TakeTargetKind.KeyframeImage ? "Pick the image…" : "Pick the file…");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(117, " ");
            __builder.AddMarkupContent(118, "<p class=\"vp-hint\">Or drop it here from the media pool, or save it under the name above: it shows here as Found.</p>");
        }
        else if (view.Form == TakeBlock.TakeForm.Linked)
        {
            // The Linked form is only chosen with a linked row present, so the row is set here.
            var linked = view.Linked!;
            var linkedName = MediaPaths.FileNameOf(linked.RelativePath);
            var isDraftClip = IsDraftClip(linked);

            __builder.OpenElement(119, "div");
            __builder.AddAttribute(120, "class", "vp-take-linked");
            __builder.OpenElement(121, "div");
            __builder.AddAttribute(122, "class", "vp-take-picture " + (IsReference ? "is-square" : "is-wide"));
            __builder.OpenComponent<MediaThumb>(123);
            __builder.AddComponentParameter(124, "RelativePath", linked.RelativePath);
            __builder.AddComponentParameter(125, "Kind", linked.Kind);
            __builder.AddComponentParameter(126, "AspectRatio", IsReference ? "1 / 1" : "16 / 9");
            __builder.CloseComponent();
            __builder.CloseElement();
            __builder.AddMarkupContent(127, " ");
            __builder.OpenElement(128, "div");
            __builder.AddAttribute(129, "class", "vp-take-linked-text");
            __builder.OpenElement(130, "span");
            __builder.AddAttribute(131, "class", "vp-take-name-row");
            __builder.OpenElement(132, "span");
            __builder.AddAttribute(133, "id", IDPrefix + "-linked-name");
            __builder.AddAttribute(134, "class", "vp-take-file");
            __builder.AddAttribute(135, "title", linkedName);
            __builder.AddContent(136, linkedName);
            __builder.CloseElement();
            if (isDraftClip)
            {
                __builder.OpenElement(137, "span");
                __builder.AddAttribute(138, "id", IDPrefix + "-draft");
                __builder.AddAttribute(139, "class", "vp-take-draft");
                __builder.AddContent(140, "Draft");
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.AddMarkupContent(141, " ");
            __builder.OpenComponent<TakeReviewPanel>(142);
            __builder.AddComponentParameter(143, "Item", linked);
            __builder.AddComponentParameter(144, "IDPrefix", IDPrefix + "-review");
            // Errors from the review panel go straight into this control's error region, replacing
            // whatever was shown.
            __builder.AddComponentParameter(145, "ErrorChanged", EventCallback.Factory.Create<string>(this, error => { _error = error; }));
            __builder.CloseComponent();
            __builder.AddMarkupContent(146, " ");
            __builder.OpenElement(147, "span");
            __builder.AddAttribute(148, "class", "vp-take-actions");
            // Make it full appears only for a draft clip with a clip sender and a shot still in
            // the storyboard.
            if (isDraftClip && ClipShot is { } draftShot)
            {
                __builder.OpenComponent<SendClipToWeissButton>(149);
                __builder.AddComponentParameter(150, "ID", IDPrefix + "-make-full");
                // Text and SoundRemoved each compose the prompt afresh when read, so the send uses
                // the shot and image names as they are then.
                __builder.AddComponentParameter(151, "Text", (Func<string>)(() => ComposedClipPrompt(draftShot).Text));
                __builder.AddComponentParameter(152, "SoundRemoved", (Func<IReadOnlyList<string>>)(() => ComposedClipPrompt(draftShot).Removed));
                __builder.AddComponentParameter(153, "Shot", draftShot);
                __builder.AddComponentParameter(154, "Subject", "Make the draft of shot " + draftShot.ShotName() + " full");
                __builder.AddComponentParameter(155, "Label", "Make it full");
                __builder.AddComponentParameter(156, "IsSolid", true);
                __builder.AddComponentParameter(157, "DraftToMakeFull", linked);
                __builder.AddComponentParameter(158, "ClipDisabledReasonChanged", EventCallback.Factory.Create<string>(this, ClipReasonChanged));
                __builder.CloseComponent();
            }
            __builder.OpenElement(159, "button");
            __builder.AddAttribute(160, "type", "button");
            __builder.AddAttribute(161, "id", IDPrefix + "-change");
            __builder.AddAttribute(162, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            // Opens the same picker as Pick the file. Picking a file links it through LinkFound in
            // place of the current result.
            __builder.AddAttribute(163, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPicker));
            __builder.AddMarkupContent(164, "Change…");
            __builder.CloseElement();
            __builder.AddMarkupContent(165, " ");
            __builder.OpenElement(166, "button");
            __builder.AddAttribute(167, "type", "button");
            __builder.AddAttribute(168, "id", IDPrefix + "-try-again");
            __builder.AddAttribute(169, "class", "vp-btn vp-btn-ghost vp-btn-tiny");
            // Tells assistive technology whether the what-was-wrong form is open.
            __builder.AddAttribute(170, "aria-expanded", _isTryingAgain ? "true" : "false");
            __builder.AddAttribute(171, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleTryAgain));
            __builder.AddContent(172, "Try again");
            __builder.CloseElement();
            __builder.CloseElement();
            // Draft-age hints appear only with a clip sender. A draft with no made time gets the
            // unrecorded hint, one past the window gets the days hint, and one within the window
            // gets neither.
            if (HasClipSender && isDraftClip)
            {
                var madeAt = linked.Take!.MadeAt;
                if (!madeAt.HasValue)
                {
                    __builder.OpenElement(173, "p");
                    __builder.AddAttribute(174, "id", IDPrefix + "-past-window");
                    __builder.AddAttribute(175, "class", "vp-hint");
                    __builder.AddAttribute(176, "data-draft-age", "unrecorded");
                    __builder.AddContent(177, "This draft has no recorded time, so Make it full renders the shot again at full quality.");
                    __builder.CloseElement();
                }
                else if (DraftUpgradeWindow.IsPast(madeAt, Time.GetUtcNow()))
                {
                    __builder.OpenElement(178, "p");
                    __builder.AddAttribute(179, "id", IDPrefix + "-past-window");
                    __builder.AddAttribute(180, "class", "vp-hint");
                    __builder.AddAttribute(181, "data-draft-age", "past-window");
                    __builder.AddContent(182, "This draft is more than ");
                    // Prints the window's whole days, so a span of 36 hours would read "more than
                    // 1 days old".
                    __builder.AddContent(183, DraftUpgradeWindow.Span.Days);
                    __builder.AddContent(184, " days old, so Make it full renders the shot again at full quality.");
                    __builder.CloseElement();
                }
                // Hidden while retrying, because the retry block shows the same reason beneath the
                // prompt.
                if (_clipReason is not null && !_isRetrying)
                {
                    __builder.OpenElement(185, "p");
                    __builder.AddAttribute(186, "id", IDPrefix + "-clip-reason");
                    __builder.AddAttribute(187, "class", "vp-composed-write-reason");
                    __builder.AddContent(188, _clipReason);
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();

            // Shown only for image targets, and only where the page does not already show what the
            // image was made with.
            if (IsImageTarget && ShowMadeWith)
            {
                __builder.OpenComponent<MadeWithField>(189);
                __builder.AddComponentParameter(190, "ID", IDPrefix + "-made-with");
                __builder.AddComponentParameter(191, "Image", linked);
                __builder.CloseComponent();
            }

            // The form stays open until the note is saved or the Try again button closes it.
            if (_isTryingAgain)
            {
                __builder.OpenElement(192, "div");
                __builder.AddAttribute(193, "class", "vp-field vp-take-wrong");
                __builder.OpenElement(194, "label");
                __builder.AddAttribute(195, "for", IDPrefix + "-wrong");
                __builder.AddContent(196, "What was wrong");
                __builder.CloseElement();
                __builder.AddMarkupContent(197, " ");
                __builder.OpenElement(198, "input");
                __builder.AddAttribute(199, "id", IDPrefix + "-wrong");
                __builder.AddAttribute(200, "class", "vp-input");
                __builder.AddAttribute(201, "type", "text");
                // The browser stops the note at 300 characters.
                __builder.AddAttribute(202, "maxlength", "300");
                __builder.AddAttribute(203, "placeholder", "Such as: her hair is shoulder-length");
                __builder.AddAttribute(204, "value", BindConverter.FormatValue(_whatWasWrong));
                // Updates the note on every keystroke, so Show the prompt again always saves the
                // latest text.
                __builder.AddAttribute(205, "oninput", EventCallback.Factory.CreateBinder(this, __value => { _whatWasWrong = __value; }, _whatWasWrong));
                __builder.SetUpdatesAttributeName("value");
                __builder.CloseElement();
                __builder.AddMarkupContent(206, " ");
                __builder.OpenElement(207, "div");
                __builder.OpenElement(208, "button");
                __builder.AddAttribute(209, "type", "button");
                __builder.AddAttribute(210, "id", IDPrefix + "-show-prompt");
                __builder.AddAttribute(211, "class", "vp-btn");
                __builder.AddAttribute(212, "disabled", _isBusy);
                // Saves the note through TryAgain, which switches the control into the retry
                // state.
                __builder.AddAttribute(213, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TryAgain));
                __builder.AddContent(214, "Show the prompt again");
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
        }

        __builder.OpenElement(215, "div");
        __builder.AddAttribute(216, "class", "vp-form-error-region");
        // The region is always in the page and polite, so screen readers announce an error when it
        // appears in it.
        __builder.AddAttribute(217, "role", "status");
        __builder.AddAttribute(218, "aria-live", "polite");
        if (_error is not null)
        {
            __builder.OpenElement(219, "p");
            __builder.AddAttribute(220, "id", IDPrefix + "-error");
            __builder.AddAttribute(221, "class", "vp-form-error");
            __builder.AddContent(222, _error);
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.CloseElement();

        // The step's takes, any of which can be linked instead.
        if (!FoundOnly && view.TakeRows.Count > 1)
        {
            // Listed only outside FoundOnly, and only when there are at least two takes at this
            // step.
            __builder.OpenElement(223, "ul");
            __builder.AddAttribute(224, "class", "vp-next-takes");
            __builder.AddAttribute(225, "aria-label", "Takes");
            foreach (var row in view.TakeRows)
            {
                // Compared with the stored linked id, so a take whose file went missing is still
                // marked Linked.
                var isLinked = row._id == view.LinkedID;
                __builder.OpenElement(226, "li");
                // Keyed by row id, so each list item stays tied to its row when the takes reorder.
                __builder.SetKey(row._id);
                __builder.OpenElement(227, "button");
                __builder.AddAttribute(228, "type", "button");
                __builder.AddAttribute(229, "class", "vp-next-take");
                __builder.AddAttribute(230, "aria-current", isLinked ? "true" : null);
                __builder.AddAttribute(231, "aria-label", TakeLabel(row, isLinked));
                // A take cannot be linked again while it is the linked one, while its file is
                // missing, or while a link is in progress.
                __builder.AddAttribute(232, "disabled", isLinked || row.IsMissing || _isBusy);
                __builder.AddAttribute(233, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LinkFound(row)));
                __builder.OpenComponent<MediaThumb>(234);
                __builder.AddComponentParameter(235, "RelativePath", row.RelativePath);
                __builder.AddComponentParameter(236, "Kind", row.Kind);
                // Every take thumbnail is square, whatever the target's kind.
                __builder.AddComponentParameter(237, "AspectRatio", "1 / 1");
                __builder.CloseComponent();
                __builder.AddMarkupContent(238, " ");
                __builder.OpenElement(239, "span");
                __builder.AddAttribute(240, "class", "vp-media-caption");
                __builder.AddContent(241, isLinked ? "Linked" : MediaPaths.FileNameOf(row.RelativePath));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();

        // The dialog allows one file and starts in this kind's store folder. It lists only images
        // when the target takes an image.
        if (_isPicking)
        {
            __builder.OpenComponent<MediaPickerDialog>(242);
            __builder.AddComponentParameter(243, "AllowMultiple", false);
            __builder.AddComponentParameter(244, "ImagesOnly", IsImageTarget);
            __builder.AddComponentParameter(245, "NonImageReason", DropRefusal);
            __builder.AddComponentParameter(246, "StartFolder", view.PickerFolder);
            __builder.AddComponentParameter(247, "Title", IsImageTarget ? "Pick the image" : "Pick the file");
            __builder.AddComponentParameter(248, "ConfirmVerb", "Use");
            __builder.AddComponentParameter(249, "OnPicked", EventCallback.Factory.Create<IReadOnlyList<FileEntry>>(this, Picked));
            // Cancelling only closes the dialog and leaves the current link and view as they were.
            __builder.AddComponentParameter(250, "OnCancel", EventCallback.Factory.Create(this, ClosePicker));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// How the control shows the step: waiting for a result, a result found
    /// under the expected name, or a result linked.
    /// </summary>
    private enum TakeForm
    {
        /// <summary>
        /// No on-disk linked result, or a retry, and no file matches the expected name.
        /// </summary>
        Waiting,
        /// <summary>
        /// A row matches the expected name and can be linked with one press.
        /// </summary>
        Found,
        /// <summary>
        /// The linked file is on disk and the reader is not retrying.
        /// </summary>
        Linked,
    }

    /// <summary>
    /// An immutable snapshot that Refresh rebuilds. ExpectedPath uses backslashes, ExpectedFileName
    /// is only its last segment, PickerFolder is this kind's store folder, and RetryPrompt is null
    /// unless retrying.
    /// </summary>
    private sealed record TakeView(
        TakeForm Form,
        MediaItem? Found,
        MediaItem? Linked,
        Guid? LinkedID,
        string? MissingLinkedName,
        string ExpectedPath,
        string ExpectedFileName,
        string PickerFolder,
        IReadOnlyList<MediaItem> TakeRows,
        TakePrompt? RetryPrompt);
}
