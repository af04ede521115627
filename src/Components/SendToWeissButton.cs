/*
 * Renders a button that sends the current prompt text, with its record, target, piece and
 * references, to an image prompt sender taken from the service provider, and renders nothing when
 * no sender is registered. A click plans the send through ImageSendPlanner against the open
 * storyboard and passes the result to the sender. The button then shows "Sent" or "Could not send"
 * until RevertAfter returns it to Ready after a fixed delay. The sender's CanSendChanged event
 * re-renders the button when sending becomes possible, and Dispose unsubscribes from it and
 * cancels any pending countdown.
 */
namespace TELTATRO.VideoProducerContext.Blick.Components;

using TELTATRO.Common.Logging;
using TELTATRO.VideoProducerContext.Blick.Workspace;
using TELTATRO.VideoProducerContext.Blick.Hosting;
using TELTATRO.VideoProducerContext.Blick.State;
using TELTATRO.VideoProducerContext.Core.Domain.Storyboards.Logic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;

public class SendToWeissButton : ComponentBase, IDisposable
{
    [CascadingParameter]
    public StoryboardWorkspaceHandle? Handle { get; set; }

    [Parameter, EditorRequired]
    public string ID { get; set; } = "";

    [Parameter, EditorRequired]
    public Func<string> Text { get; set; } = () => "";

    [Parameter]
    public Func<IReadOnlyList<ImagePromptReference>> References { get; set; } = () => [];

    [Parameter]
    public TakeTarget? Target { get; set; }

    [Parameter]
    public PromptRecord? Record { get; set; }

    [Parameter]
    public ShotPiece? Piece { get; set; }

    [Parameter]
    public CopyButtonStyle CopyStyle { get; set; }

    [Parameter, EditorRequired]
    public string Subject { get; set; } = "";

    [Inject]
    IErrorLogger Logger { get; set; } = default!;

    [Inject]
    TimeProvider Time { get; set; } = default!;

    [Inject]
    IServiceProvider Provider { get; set; } = default!;

    /// <summary>
    /// Set once in OnInitialized and null when no sender service is registered, which makes every
    /// render empty and every click a no-op.
    /// </summary>
    IImagePromptSender? _sender;
    SendState _state = SendState.Ready;
    string _announcement = "";
    bool _isSending;
    /// <summary>
    /// Owns the countdown back to Ready. Each finished press replaces it, and CancelRevert cancels
    /// and disposes it.
    /// </summary>
    CancellationTokenSource? _revert;

    /// <summary>
    /// The failure label stays up for 4 seconds, twice as long as the 2 seconds given to success.
    /// </summary>
    static readonly TimeSpan SentDuration = TimeSpan.FromSeconds(2);
    static readonly TimeSpan FailedDuration = TimeSpan.FromSeconds(4);

    enum SendState
    {
        Ready,
        Sent,
        Failed,
    }

    /// <summary>
    /// Links the button's aria-describedby to the hidden reason span, so an ID of "shot-3-send"
    /// gives "shot-3-send-reason".
    /// </summary>
    string ReasonID => ID + "-reason";

    /// <summary>
    /// The default CopyButtonStyle gets the tiny variant, and any other value drops it.
    /// </summary>
    string ButtonClass => CopyStyle != default(CopyButtonStyle)
        ? "vp-btn vp-btn-ghost"
        : "vp-btn vp-btn-ghost vp-btn-tiny";

    /// <summary>
    /// Calls Text on every read, so each render and each click sees the latest prompt text rather
    /// than a copy taken at parameter time.
    /// </summary>
    bool IsEmpty => string.IsNullOrWhiteSpace(Text());

    //Null means sending is possible. A button disabled with no reason shows no label at all, and a button
    //that owes one must give one.
    string? DisabledReason =>
        _sender is null ? null :
        IsEmpty ? "Nothing to send yet" :
        !_sender.CanSend ? $"Open a storyboard to send to {_sender.ShortName}" : null;

    //"Sent" and "Could not send" are deliberately not disabled.
    bool IsDisabled => DisabledReason is not null && _state is SendState.Ready;

    /// <summary>
    /// The order of checks matters: a shown result wins over emptiness, so clearing the text while
    /// "Sent" is displayed still reports "sent".
    /// </summary>
    string StateMarker =>
        _state is SendState.Sent ? "sent" :
        _state is SendState.Failed ? "failed" :
        IsEmpty ? "empty" :
        DisabledReason is not null ? "unavailable" :
        _isSending ? "sending" : "ready";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_sender is not { } sender)
        {
            return;
        }

        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "id", ID);
        builder.AddAttribute(3, "class", ButtonClass + " vp-send-button");
        builder.AddAttribute(4, "data-send-state", StateMarker);
        builder.AddAttribute(5, "aria-label", $"Send {Subject} to {sender.ShortName}");
        // While a result label shows and a reason also applies, IsDisabled is false. The button
        // then stays enabled and focusable, and aria-disabled reports "true" instead, while Click
        // still refuses through DisabledReason.
        builder.AddAttribute(6, "aria-describedby", DisabledReason is null ? null : ReasonID);
        builder.AddAttribute(7, "disabled", IsDisabled);
        builder.AddAttribute(8, "aria-disabled", DisabledReason is not null && !IsDisabled ? "true" : null);
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Click));
        builder.AddMarkupContent(10, "<svg class=\"vp-copy-icon\" aria-hidden=\"true\" focusable=\"false\" width=\"14\" height=\"14\" viewBox=\"0 0 16 16\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.5\" stroke-linejoin=\"round\"><path d=\"M14.5 1.5 1.5 7l5 2 2 5Z\"></path><path d=\"m14.5 1.5-8 7.5\"></path></svg>");
        if (_state is SendState.Sent)
        {
            builder.AddMarkupContent(11, "<span class=\"vp-copy-ok\">Sent</span>");
        }
        else if (_state is SendState.Failed)
        {
            builder.AddMarkupContent(12, "<span class=\"vp-copy-failed\">Could not send</span>");
        }
        else
        {
            builder.AddContent(13, $"Send to {sender.ShortName}");
        }
        builder.CloseElement();

        // The reason span exists only when there is a reason, which matches the null
        // aria-describedby above, so the description never points at a missing element.
        if (DisabledReason is { } reason)
        {
            builder.OpenElement(14, "span");
            builder.AddAttribute(15, "id", ReasonID);
            builder.AddAttribute(16, "class", "vp-visually-hidden");
            builder.AddContent(17, reason);
            builder.CloseElement();
        }

        // The live region is rendered on every pass, empty when Ready, so that a later change to
        // _announcement lands in an element that already exists.
        builder.OpenElement(18, "span");
        builder.AddAttribute(19, "class", "vp-visually-hidden");
        builder.AddAttribute(20, "role", "status");
        builder.AddAttribute(21, "aria-live", "polite");
        builder.AddContent(22, _announcement);
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        //The sender is optional: with none registered, the button renders nothing.
        _sender = Provider.GetService(typeof(IImagePromptSender)) as IImagePromptSender;
        if (_sender is not null)
        {
            _sender.CanSendChanged += OnCanSendChanged;
        }
    }

    //The agent opens after the page has rendered, so this button can go from disabled to live with nothing
    //to trigger a render on its own.
    void OnCanSendChanged()
    {
        InvokeAsync(StateHasChanged);
    }

    async Task Click()
    {
        // _isSending blocks a second send while the first is still awaiting. DisabledReason is
        // checked again because the text or the sender may have changed since the last render.
        if (_sender is null || _isSending || DisabledReason is not null)
        {
            return;
        }

        //A second press cancels the first window's countdown, so a press starts its own from Sent.
        CancelRevert();
        _isSending = true;
        TimeSpan duration;
        try
        {
            //Open the chat only once there is something to send, so pressing the button with an empty
            //prompt does not reveal a panel the user had collapsed.
            Handle?.ShowChat();
            // PlanSend throws InvalidOperationException when the storyboard or record is missing,
            // and that lands in the general catch, which logs it and shows "Could not send".
            var send = await PlanSend();
            await _sender.Send(send);
            _state = SendState.Sent;
            _announcement = $"Sent to {_sender.ShortName}";
            duration = SentDuration;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns without setting a state or starting a countdown, but the
            // finally block still clears _isSending.
            return;
        }
        catch (Exception error)
        {
            Logger.AddToErrorLog(
                error,
                $"Could not send the image prompt for {Record?.Kind} {Record?.RecordID} to {_sender.AgentName}.");
            _state = SendState.Failed;
            _announcement = "Could not send";
            duration = FailedDuration;
        }
        finally
        {
            _isSending = false;
        }

        // The countdown starts only after the finally block has cleared _isSending. Its task is
        // discarded because RevertAfter handles its own cancellation.
        _revert = new CancellationTokenSource();
        _ = RevertAfter(duration, _revert.Token);
    }

    async Task<ImagePromptSend> PlanSend()
    {
        // Record takes precedence over looking the record up by Target. With both null, or with a
        // Target no longer found, the send fails with the message below.
        var storyboard = Handle?.Storyboard ?? throw new InvalidOperationException("The storyboard is not open.");
        var record = Record ?? (Target is null ? null : PromptRecords.Of(storyboard, Target))
            ?? throw new InvalidOperationException("The record this image is for is no longer on the storyboard.");

        // The planner is resolved for each send. Handle is non-null here because Storyboard was
        // just read through it.
        return await Provider.GetRequiredService<ImageSendPlanner>().Plan(
            storyboard,
            [.. Handle!.MediaByID.Values],
            Text(),
            record,
            Target,
            Piece,
            References());
    }

    async Task RevertAfter(TimeSpan duration, CancellationToken token)
    {
        try
        {
            // The delay runs on the injected TimeProvider's clock, so it ends when that provider's
            // time has advanced by the duration.
            await Task.Delay(duration, Time, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        // These fields change after an await outside a UI event, so the re-render has to go
        // through InvokeAsync.
        _state = SendState.Ready;
        _announcement = "";
        await InvokeAsync(StateHasChanged);
    }

    void CancelRevert()
    {
        // Cancelling before disposing makes a pending RevertAfter stop, so it cannot reset the
        // state that a newer press has just set.
        _revert?.Cancel();
        _revert?.Dispose();
        _revert = null;
    }

    public void Dispose()
    {
        if (_sender is not null)
        {
            // Unsubscribing stops the sender's event from keeping this component reachable or
            // re-rendering it after disposal.
            _sender.CanSendChanged -= OnCanSendChanged;
        }

        CancelRevert();
    }
}
