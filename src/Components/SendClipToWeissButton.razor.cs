/*
 * Renders a button that sends a clip prompt for one storyboard shot. It uses an optional prompt
 * sender from the service provider, and that sender must also implement the clip interface or the
 * button does nothing. Changes from either sender event re-render the button and report the clip
 * reason to the owner whenever it differs from the last one reported. A click plans the send from
 * the cascaded workspace handle and sends it. It then shows a sent or failed state for two or four
 * seconds, after which a cancellable timer reverts it to ready; a new click or disposal cancels
 * that timer.
 */
using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Core.Domain.MediaItems.Model;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.VideoProducerContext.Blick.Components;

public partial class SendClipToWeissButton : ComponentBase, IDisposable
{
    private static readonly TimeSpan SentDuration = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan FailedDuration = TimeSpan.FromSeconds(4);
    private IImagePromptSender? _sender;
    private IClipPromptSender? _clips;
    private SendState _state;
    private bool _isSending;
    private CancellationTokenSource? _revert;
    private string _announcement = "";

    // The availability this component last handed its owner. Every observed
    // transition is reported, not just the ones this component causes.
    private string? _reportedClipReason;
    /// <summary>
    /// Kept separate from the reason itself so the first report goes out even when the reason is
    /// null, which would otherwise match the unset _reportedClipReason.
    /// </summary>
    private bool _hasReportedClipReason;

    [CascadingParameter] public StoryboardWorkspaceHandle? Handle { get; set; }

    [Parameter] [EditorRequired] public string ID { get; set; } = "";

    /// <summary>The shot the clip prompt is for.</summary>
    [Parameter] [EditorRequired] public Core.Domain.Storyboards.Model.Keyframe Shot { get; set; } = null!;
    [Parameter] [EditorRequired] public Func<string> Text { get; set; } = () => "";
    [Parameter] [EditorRequired] public string Subject { get; set; } = "";

    /// <summary>
    /// The sound effects removed from the text to compose it.
    /// </summary>
    [Parameter] public Func<IReadOnlyList<string>>? SoundRemoved { get; set; }
    [Parameter] public CopyButtonStyle CopyStyle { get; set; }
    [Parameter] public bool IsSolid { get; set; }
    [Parameter] public MediaItem? DraftToMakeFull { get; set; }
    [Parameter] public string? Label { get; set; }

    /// <summary>
    /// Raised with the reason this button cannot clip, or null when it can.
    /// </summary>
    [Parameter]
    public EventCallback<string?> ClipDisabledReasonChanged { get; set; }

    [Inject] private IErrorLogger Logger { get; set; } = default!;
    [Inject] private TimeProvider Time { get; set; } = default!;
    [Inject] private IServiceProvider Provider { get; set; } = default!;

    private string ReasonID => $"{ID}-reason";

    private string ButtonClass => IsSolid
        ? "vp-btn vp-btn-tiny"
        : (CopyStyle == CopyButtonStyle.Standard ? "vp-btn vp-btn-ghost" : "vp-btn vp-btn-ghost vp-btn-tiny");

    private string AccessibleName(IImagePromptSender sender) =>
        Label is null ? $"Send {Subject} to {sender.ShortName}" : Subject;

    /// <summary>
    /// Calls the Text delegate on every read, so emptiness always reflects the current text rather
    /// than a value captured at render.
    /// </summary>
    private bool IsEmpty => string.IsNullOrWhiteSpace(Text());

    /// <summary>
    /// Null when clips can be sent. Otherwise it is the sender's own reason, or a generic message
    /// naming the sender when it gives none.
    /// </summary>
    private string? ClipReason =>
        _clips is { CanSendClip: false } ? _clips.ClipDisabledReason ?? _sender?.ShortName + " cannot make clips right now" : null;

    /// <summary>
    /// Checked in order: empty text, then whether the sender can send at all, then clip
    /// availability. It is null when no usable sender exists, but Click still returns early in that
    /// case.
    /// </summary>
    private string? DisabledReason =>
        _sender is { } && _clips is { }
            ? IsEmpty ? "Nothing to send yet" : _sender.CanSend ? ClipReason : "Open a storyboard to send to " + _sender.ShortName
            : null;

    /// <summary>
    /// A reason only disables the button while Ready, so a sent or failed result stays shown as
    /// enabled during its hold.
    /// </summary>
    private bool IsDisabled => DisabledReason is not null && _state == SendState.Ready;
    /// <summary>
    /// Sent and Failed take precedence over every other marker, even when the text has since become
    /// empty.
    /// </summary>
    private string StateMarker => _state switch
    {
        SendState.Sent => "sent",
        SendState.Failed => "failed",
        _ when IsEmpty => "empty",
        _ when DisabledReason is not null => "unavailable",
        _ when _isSending => "sending",
        _ => "ready",
    };

    protected override void OnInitialized()
    {
        // GetService returns null when nothing is registered, which leaves the component
        // unsubscribed and every reason null.
        _sender = Provider.GetService<IImagePromptSender>();
        _clips = _sender as IClipPromptSender;
        if (_sender is null || _clips is null)
            return;
        _sender.CanSendChanged += OnCanSendChanged;
        _clips.CanSendClipChanged += OnCanSendChanged;
    }

    // Reports after every render, so availability first seen on the client reaches the owner.
    protected override Task OnAfterRenderAsync(bool firstRender) => ReportClipReason();

    /// <summary>
    /// Sender events may be raised off the renderer's dispatcher, so the work is marshalled through
    /// InvokeAsync and its task discarded.
    /// </summary>
    private void OnCanSendChanged() => _ = InvokeAsync(async () =>
    {
        StateHasChanged();
        await ReportClipReason();
    });

    private async Task ReportClipReason()
    {
        if (_clips is null)
            return;
        var reason = ClipReason;
        // Skips repeat reports, since OnAfterRenderAsync runs this after every render.
        if (_hasReportedClipReason && reason == _reportedClipReason)
            return;

        _hasReportedClipReason = true;
        _reportedClipReason = reason;
        await ClipDisabledReasonChanged.InvokeAsync(reason);
    }

    private async Task Click()
    {
        // _isSending blocks a second click while the first send is still awaiting.
        if (_sender is null || _clips is null || _isSending || DisabledReason is not null)
            return;

        // Cancels the previous revert timer so it cannot reset the state this send is about to
        // set.
        CancelRevert();
        _isSending = true;
        TimeSpan hold;
        try
        {
            Handle?.ShowChat();
            await _clips.Send(await PlanSend());
            _state = SendState.Sent;
            _announcement = "Sent to " + _sender.ShortName;
            hold = SentDuration;
        }
        catch (OperationCanceledException)
        {
            // A cancelled send keeps the previous state and starts no revert timer; finally still
            // clears _isSending.
            return;
        }
        catch (Exception ex)
        {
            Logger.AddToErrorLog(ex, $"Could not send the clip prompt for shot {Shot._id} to {_sender.AgentName}.");
            _state = SendState.Failed;
            _announcement = "Could not send";
            hold = FailedDuration;
        }
        finally { _isSending = false; }

        // Starts only after a completed or failed send, because hold is assigned on both of those
        // paths.
        _revert = new CancellationTokenSource();
        _ = RevertAfter(hold, _revert.Token);
    }

    /// <summary>
    /// Resolves everything a clip prompt needs before it is sent: the storyboard,
    /// the story's media, and the shot, failing if either is gone.
    /// </summary>
    private async Task<ClipPromptSend> PlanSend()
    {
        // These InvalidOperationExceptions surface in Click as a logged failure, not a
        // cancellation.
        var storyboard = Handle?.Storyboard ?? throw new InvalidOperationException("The storyboard is not open.");
        if (storyboard.Keyframes.All(keyframe => keyframe._id != Shot._id))
            throw new InvalidOperationException("The shot this clip is for is no longer on the storyboard.");
        // A missing handle passes an empty media list rather than null.
        return await Provider.GetRequiredService<ClipSendPlanner>().Plan(
            storyboard,
            Handle?.MediaByID.Values.ToList() ?? [],
            Text(), Shot, DraftToMakeFull, SoundRemoved?.Invoke());
    }

    private async Task RevertAfter(TimeSpan duration, CancellationToken token)
    {
        // Waits on the injected TimeProvider. CancelRevert cancels the token, and that
        // cancellation ends the wait without touching the state.
        try { await Task.Delay(duration, Time, token); }
        catch (OperationCanceledException) { return; }
        catch (ObjectDisposedException) { return; }

        _state = SendState.Ready;
        _announcement = "";
        await InvokeAsync(StateHasChanged);
    }

    private void CancelRevert()
    {
        // Cancels before disposing so that a pending delay observes cancellation.
        _revert?.Cancel();
        _revert?.Dispose();
        _revert = null;
    }

    public void Dispose()
    {
        // Mirrors the condition in OnInitialized, so it unsubscribes only when handlers were
        // attached.
        if (_sender is { } && _clips is { })
        {
            _sender.CanSendChanged -= OnCanSendChanged;
            _clips.CanSendClipChanged -= OnCanSendChanged;
        }
        CancelRevert();
    }

    private enum SendState { Ready, Sent, Failed }
}
