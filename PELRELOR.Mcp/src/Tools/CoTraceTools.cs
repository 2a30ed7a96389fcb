/*
 * Exposes CoTrace sharing as MCP tools, and puts a user confirmation in front of the start that
 * can be charged for. The get, configure and stop tools pass straight to IPelrelorControlSurface.
 * Start goes through CoTraceStartApproval. It reviews the start, throws InputRequiredException so
 * the client can ask the user, and on the resumed call reviews again and starts only if the new
 * review still matches what was confirmed. Between round trips, the state travels in an
 * HMAC-signed token that holds its issue time and a hash of the arguments; the host keeps only the
 * ids of tokens already used. A decline that arrives within a second moves the question into the
 * chat, with a fresh token for the retry.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using PELRELOR.Contracts.Control;

namespace PELRELOR.Mcp.Tools;

/// <summary>
/// Verifies the explicit charge confirmation for one start_cotrace_share call. A client that can answer
/// elicitation is asked through an input request. A client that cannot show the question gets an ordinary
/// result, and the user confirms in chat.
/// </summary>
public sealed class CoTraceStartApproval
{
    /// <summary>
    /// Every issued token begins with this prefix, and TryOpen rejects any text without it before
    /// decoding anything.
    /// </summary>
    private const string StatePrefix = "v1.";
    /// <summary>
    /// Token layout: an 8-byte big-endian timestamp, then the 32-byte binding hash, then a 32-byte
    /// HMAC over the first 40 bytes, 72 bytes in all. These encode to 96 base64url characters, so
    /// with the prefix a token is 99 characters long.
    /// </summary>
    private const int TimestampLength = 8;
    private const int HashLength = 32;
    private const int SignedLength = TimestampLength + HashLength;
    private const int StateLength = SignedLength + HashLength;
    /// <summary>
    /// The key under which the elicitation is sent and under which ResumeAsync looks for the reply
    /// in InputResponses.
    /// </summary>
    internal const string ConfirmInputKey = "confirm";
    internal const string DeclinedStatus = "user_declined";
    internal const string ConfirmInChatStatus = "confirm_in_chat";

    /// <summary>A confirmation left unanswered this long expires; the user can simply start again.</summary>
    internal static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A decline reaching us this soon after the question was issued came from the client itself. No person
    /// could have read the question in that time.
    /// </summary>
    internal static readonly TimeSpan HumanAnswerFloor = TimeSpan.FromSeconds(1);

    private const string DeclinedMessage =
        "The user declined starting CoTrace sharing when asked in the AI app. No session was created and no credits were charged. Do not call start_cotrace_share again unless the user asks to share again.";
    private const string ConfirmInChatMessage =
        "This AI app answered PELRELOR's confirmation prompt immediately without showing it to the user, so nothing was started and no credits were charged. Ask the user in this conversation whether to start this paid CoTrace share, showing them this text: \"{0}\" Only if the user clearly agrees in their reply, call start_cotrace_share again with exactly the same arguments plus this result's confirmationToken. If the user declines or does not answer, do not start it. The token works once and expires in 5 minutes; if it has expired, call start_cotrace_share again without it.";
    private const string InvalidConfirmationMessage =
        "The user's confirmation for this start_cotrace_share call is missing, invalid, expired, or does not match this request (different arguments or target document). No CoTrace session was created. Call start_cotrace_share again so PELRELOR can ask the user.";

    /// <summary>
    /// Both the stamping of tokens and the measuring of their age use this provider's timestamps,
    /// so ages never depend on wall-clock dates.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// The key is random for each instance and never stored, so a token opens only on the instance
    /// that issued it; anything else fails the HMAC check in TryOpen.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(SHA256.HashSizeInBytes);
    /// <summary>
    /// Ids of tokens that have already started a session, each mapped to its issue timestamp so
    /// that TryConsume can drop entries once they pass Lifetime, after which TryOpen refuses those
    /// tokens anyway.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _consumed = new(StringComparer.Ordinal);
    /// <summary>
    /// Makes pruning, the freshness recheck and the add in TryConsume one step, so two concurrent
    /// retries with the same token cannot both succeed.
    /// </summary>
    private readonly object _consumeGate = new();

    internal CoTraceStartApproval(TimeProvider time)
    {
        _time = time ?? throw new ArgumentNullException(nameof(time));
    }

    /// <summary>
    /// The paths are tried in this order: a chat token, a resumed elicitation, a direct start when
    /// the client cannot be asked, and finally a fresh review that ends in an input request. A chat
    /// token wins even if the same call also carries input responses.
    /// </summary>
    internal async Task<CoTraceResult> StartAsync(
        IPelrelorControlSurface surface,
        RequestContext<CallToolRequestParams> context,
        string? portName,
        CoTraceOptions options,
        string? confirmationToken,
        CancellationToken cancellationToken)
    {
        // TryOpen gives null for a bad or expired token, and StartConfirmedAsync then throws, so a
        // bad token never leads to a new question or a start.
        if (confirmationToken is not null)
        {
            // An ask-in-chat retry: the token stands for the user's confirmation in chat, and the same
            // re-check as the elicited path applies.
            return await StartConfirmedAsync(
                surface,
                TryOpen(confirmationToken),
                portName,
                options,
                cancellationToken);
        }
        var request = context.Params;
        // Either field marks the second round trip of an elicitation. A call that carries only
        // RequestState and no answer is refused in ResumeAsync.
        if (request?.InputResponses is not null || request?.RequestState is not null)
        {
            return await ResumeAsync(surface, request, portName, options, cancellationToken);
        }
        // Without form elicitation support the session starts with no confirmation at all, and no
        // token is issued.
        if (!CanAskUser(context))
        {
            return await surface.StartCoTraceAsync(portName, options, cancellationToken);
        }

        CoTraceStartReview review;
        try
        {
            // The review resolves the target document. It either settles the call outright through
            // Result or supplies the text the user must confirm.
            review = await surface.ReviewCoTraceStartAsync(portName, options, cancellationToken);
        }
        catch (NotSupportedException)
        {
            // The host cannot review a start in advance, so start without asking.
            return await surface.StartCoTraceAsync(portName, options, cancellationToken);
        }
        // A review that already carries a result ends the call with that result, and nothing is
        // asked.
        if (review.Result is { } decided)
        {
            return decided;
        }
        // The SDK turns this exception into an input request. The client answers, then calls again
        // with InputResponses and this RequestState, which is a signed token over the binding of
        // this review.
        throw new InputRequiredException(
            new Dictionary<string, InputRequest>
            {
                [ConfirmInputKey] = InputRequest.ForElicitation(new ElicitRequestParams
                {
                    Message = review.ConfirmationMessage
                        ?? throw new InvalidOperationException("A start review returned neither a result nor a confirmation."),
                    RequestedSchema = new ElicitRequestParams.RequestSchema(),
                }),
            },
            Issue(Bind(portName, review, options)));
    }

    private async Task<CoTraceResult> ResumeAsync(
        IPelrelorControlSurface surface,
        CallToolRequestParams request,
        string? portName,
        CoTraceOptions options,
        CancellationToken cancellationToken)
    {
        // A missing key or a null reply leaves decision null, which the code below treats as no
        // answer.
        ElicitResult? decision = null;
        if (request.InputResponses is { } responses
            && responses.TryGetValue(ConfirmInputKey, out var reply)
            && reply is not null)
        {
            decision = reply.Deserialize(InputResponse.ElicitResultJsonTypeInfo);
        }
        // The state is opened before the decision is looked at, because even a decline needs its
        // issue time to judge how fast the answer came.
        var state = TryOpen(request.RequestState);
        // For example, with the question issued at T, a decline read at T+0.4 s moves to the chat,
        // while one at T+3 s is reported as declined. A decline whose state fails to open is
        // reported as declined too, and nothing starts either way.
        if (decision is not null && !decision.IsAccepted)
        {
            // A decline that arrives before any person could have read the question came from the client,
            // not the user, so the question is put to the user in chat instead.
            return state is not null && AnsweredBeforeAPersonCould(state)
                ? await AskInChatAsync(surface, state, portName, options, cancellationToken)
                : new CoTraceResult(DeclinedStatus, portName ?? "", DeclinedMessage);
        }

        // A resumed call without an answer to the question cannot start a session.
        if (decision is null)
        {
            throw new McpException(InvalidConfirmationMessage);
        }
        // Only an accepted answer reaches here; StartConfirmedAsync still checks the state, the
        // binding and single use.
        return await StartConfirmedAsync(surface, state, portName, options, cancellationToken);
    }

    /// <summary>
    /// Starts the session a user has just confirmed, refusing when the review no longer describes what was
    /// confirmed. Asking the user and acting on their answer are separate round trips during which the
    /// host's view of the backend can move, so the review is repeated and checked against the confirmed
    /// binding before the confirmation is consumed and the session started.
    /// </summary>
    private async Task<CoTraceResult> StartConfirmedAsync(
        IPelrelorControlSurface surface,
        OpenedState? state,
        string? portName,
        CoTraceOptions options,
        CancellationToken cancellationToken)
    {
        if (state is null)
        {
            throw new McpException(InvalidConfirmationMessage);
        }
        var review = await surface.ReviewCoTraceStartAsync(portName, options, cancellationToken);
        // A settled review returns before TryConsume, so the token is not marked as used.
        if (review.Result is { } decided)
        {
            return decided;
        }
        // The binding is compared first, and the || short-circuits, so a call with different
        // arguments is refused without using up the token. A token already in _consumed fails
        // TryConsume, so each token starts at most one session.
        if (!CryptographicOperations.FixedTimeEquals(state.Binding, Bind(portName, review, options))
            || !TryConsume(state))
        {
            throw new McpException(InvalidConfirmationMessage);
        }
        // The session is started from the very review that was just matched against the confirmed
        // binding.
        return await surface.StartReviewedCoTraceAsync(review, options, cancellationToken);
    }

    /// <summary>
    /// The fallback for clients that cannot put a question in front of a user: a normal tool result whose
    /// text the model must repeat for the person, together with what confirming it starts.
    /// </summary>
    private async Task<CoTraceResult> AskInChatAsync(
        IPelrelorControlSurface surface,
        OpenedState state,
        string? portName,
        CoTraceOptions options,
        CancellationToken cancellationToken)
    {
        // The review is repeated so that the text shown in chat and the new token reflect the
        // target as it stands now.
        var review = await surface.ReviewCoTraceStartAsync(portName, options, cancellationToken);
        if (review.Result is { } decided)
        {
            return decided;
        }
        var binding = Bind(portName, review, options);
        // A mismatch means the resumed call's arguments, or the resolved target, differ from what
        // the question was issued for.
        if (!CryptographicOperations.FixedTimeEquals(state.Binding, binding))
        {
            throw new McpException(InvalidConfirmationMessage);
        }
        var message = review.ConfirmationMessage
            ?? throw new InvalidOperationException("A start review returned neither a result nor a confirmation.");
        // Nothing is consumed here: only the user's reply decides whether it starts. The token carries the
        // binding and age forward statelessly; the consumption check on the retry prevents reuse.
        return new CoTraceResult(
            ConfirmInChatStatus,
            review.PortName,
            string.Format(CultureInfo.InvariantCulture, ConfirmInChatMessage, message),
            ConfirmationToken: Issue(binding));
    }

    /// <summary>
    /// Both conditions are required: MRTR support on the server and a form elicitation capability.
    /// Capabilities sent with this request take precedence, and the server's stored client
    /// capabilities are used only when the request context has none.
    /// </summary>
    private static bool CanAskUser(RequestContext<CallToolRequestParams> context) =>
        context.Server.IsMrtrSupported
        && (context.JsonRpcRequest.Context?.ClientCapabilities ?? context.Server.ClientCapabilities)?.Elicitation?.Form is not null;

    /// <summary>
    /// The answer's age is measured from the moment this host issued the question, by this host's clock;
    /// the user's device clock plays no part.
    /// </summary>
    private bool AnsweredBeforeAPersonCould(OpenedState state) =>
        _time.GetElapsedTime(state.Issued) < HumanAnswerFloor;

    /// <summary>
    /// The binding is a SHA-256 of a JSON array of ten values in a fixed order. Two calls match
    /// only if every value agrees, so the order and set of values written here define what a
    /// confirmation covers.
    /// </summary>
    private static byte[] Bind(string? portName, CoTraceStartReview review, CoTraceOptions options)
    {
        var writer = new ArrayBufferWriter<byte>();
        using (var json = new Utf8JsonWriter(writer))
        {
            // Every argument that affects the started session is covered; guest permissions count only
            // when guests are allowed.
            json.WriteStartArray();
            // A null portName is written as JSON null. Both the requested name and the resolved
            // port are hashed, so a call that omits portName stops matching if the active document
            // changes between rounds.
            json.WriteStringValue(portName);
            json.WriteStringValue(review.PortName);
            json.WriteStringValue(review.TargetId);
            // Upper-casing makes "dutch_pay" and "DUTCH_PAY" bind alike; the options themselves
            // keep the caller's casing.
            json.WriteStringValue(options.SettlementMode?.ToUpperInvariant());
            json.WriteBooleanValue(options.AllowGuest);
            json.WriteBooleanValue(options.AllowMemberCommand);
            // Masking with AllowGuest means that, with guests off, allowGuestCommand true and
            // false give the same binding; the chat flag two lines down works the same way.
            json.WriteBooleanValue(options.AllowGuest && options.AllowGuestCommand);
            json.WriteBooleanValue(options.AllowMemberChat);
            json.WriteBooleanValue(options.AllowGuest && options.AllowGuestChat);
            json.WriteNumberValue(options.MaxParticipants);
            json.WriteEndArray();
        }
        // The 32-byte hash fills the binding slot that Issue signs.
        return SHA256.HashData(writer.WrittenSpan);
    }

    private string Issue(byte[] binding)
    {
        Span<byte> state = stackalloc byte[StateLength];
        // GetTimestamp is the provider's tick count rather than a date, and it is only ever
        // compared with the same provider in IsFresh.
        BinaryPrimitives.WriteInt64BigEndian(state, _time.GetTimestamp());
        binding.CopyTo(state[TimestampLength..]);
        // The HMAC covers timestamp and binding together, so changing any of those 40 bytes makes
        // TryOpen refuse the token.
        HMACSHA256.HashData(_key, state[..SignedLength], state[SignedLength..]);
        return StatePrefix + Base64Url.EncodeToString(state);
    }

    /// <summary>
    /// Checks run cheapest first: length and prefix, decoded size, HMAC, then age; any failure
    /// returns null instead of throwing.
    /// </summary>
    private OpenedState? TryOpen(string? text)
    {
        // The 256-character cap bounds the work before decoding; a real token is 99 characters.
        if (text is null || text.Length > 256 || !text.StartsWith(StatePrefix, StringComparison.Ordinal))
        {
            return null;
        }
        Span<byte> state = stackalloc byte[StateLength];
        // Exactly 72 decoded bytes are required: a shorter payload decodes but fails the size
        // check, and a longer one does not fit the buffer, so the decode fails.
        if (!Base64Url.TryDecodeFromChars(text.AsSpan(StatePrefix.Length), state, out var written) || written != StateLength)
        {
            return null;
        }
        Span<byte> expected = stackalloc byte[HashLength];
        HMACSHA256.HashData(_key, state[..SignedLength], expected);
        // A constant-time comparison keeps timing from revealing how many leading MAC bytes were
        // right.
        if (!CryptographicOperations.FixedTimeEquals(expected, state[SignedLength..]))
        {
            return null;
        }
        var issued = BinaryPrimitives.ReadInt64BigEndian(state);
        if (!IsFresh(issued))
        {
            return null;
        }
        // The binding is copied out of the stack buffer. The hex of the MAC becomes the id, so two
        // tokens for the same binding issued at different ticks have different ids.
        return new OpenedState(state.Slice(TimestampLength, HashLength).ToArray(), issued, Convert.ToHexString(state[SignedLength..]));
    }

    private bool IsFresh(long issued)
    {
        // For example, a token issued 4 minutes ago is fresh and one issued 5 minutes 1 second ago
        // is not; a negative age, a timestamp ahead of this clock, is refused as well.
        var age = _time.GetElapsedTime(issued);
        return age >= TimeSpan.Zero && age <= Lifetime;
    }

    private bool TryConsume(OpenedState state)
    {
        lock (_consumeGate)
        {
            // Pruning keeps the dictionary to tokens still within Lifetime. ConcurrentDictionary
            // allows removing entries during enumeration.
            foreach (var (id, issued) in _consumed)
            {
                if (!IsFresh(issued))
                {
                    _consumed.TryRemove(id, out _);
                }
            }
            // Freshness is checked again because the review awaited since TryOpen: a token opened
            // at 4:59 whose review takes 2 s is refused at 5:01. TryAdd fails for an id already
            // used.
            return IsFresh(state.Issued) && _consumed.TryAdd(state.Id, state.Issued);
        }
    }

    /// <summary>
    /// Binding and Issued come from the token's signed bytes; Id is the hex of its MAC and keys the
    /// _consumed set.
    /// </summary>
    private sealed record OpenedState(byte[] Binding, long Issued, string Id);
}

/// <summary>
/// The four tools get the control surface, and the approval for start, from the MCP server's
/// services. Only start goes through the approval flow; the other three delegate directly.
/// </summary>
[McpServerToolType]
public sealed class CoTraceTools
{
    private const string PortNameDescription = "Communication document's port name. Omit for the active document. If several documents use this port name (for example a leftover disconnected tab), the connected one is used; status ambiguous means none or more than one of them is connected.";

    [McpServerTool(Name = "get_cotrace_state", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = true, UseStructuredContent = true)]
    [Description("Returns the selected communication document's CoTrace status, invitation URL, settings and server-supplied rate when available. Does not start or stop sharing. A share whose realtime connection is permanently lost ends by itself, so the state then reports it as not sharing. LOCAL-ONLY: invitation URLs and participant permissions are not exposed to remote MCP clients. Omit portName for the active communication document.")]
    public static Task<CoTraceResult> GetState(
        IPelrelorControlSurface surface,
        [Description(PortNameDescription)] string? portName = null,
        CancellationToken cancellationToken = default) =>
        surface.GetCoTraceStateAsync(portName, cancellationToken);

    /// <summary>
    /// The raw arguments become CoTraceOptions unchanged; the casing of the settlement mode is
    /// normalised only inside Bind.
    /// </summary>
    [McpServerTool(Name = "start_cotrace_share", ReadOnly = false, Destructive = true, Idempotent = false, OpenWorld = true, UseStructuredContent = true)]
    [Description("Starts CoTrace for the selected communication document using PELRELOR's existing account and returns the invitation URL and applied settings. HOST_PAY is the default unless the user explicitly requests DUTCH_PAY. HOST_PAY charges the host for all participants; DUTCH_PAY charges authenticated participants separately and the host still pays for unauthenticated guests. Viewing-only by default; explicitly enable command permissions to allow participants to send to the real device. Shares subsequent communication data rather than uploading the entire existing display history. If already sharing, returns the current session without applying new options or changing its settlement mode. Rates/credits are authoritative only when returned by the server. Before creating a paid share, PELRELOR may ask the user to confirm in this AI app; status user_declined means the user declined and no session was created, so do not retry unless the user asks again. Status confirm_in_chat means this AI app could not show the confirmation and nothing was started: ask the user in the conversation as the message says, and only if they agree call again with the same arguments and the returned confirmationToken. LOCAL-ONLY external sharing action that can incur credit charges.")]
    public static Task<CoTraceResult> Start(
        IPelrelorControlSurface surface,
        CoTraceStartApproval approval,
        RequestContext<CallToolRequestParams> context,
        [Description(PortNameDescription)] string? portName = null,
        [Description("HOST_PAY (default), or DUTCH_PAY only when explicitly requested. Cannot change during a running share.")]
        string settlementMode = "HOST_PAY",
        [Description("Allow unauthenticated guests to join. Default true; the host pays their costs in either settlement mode.")]
        bool allowGuest = true,
        [Description("Allow authenticated participants to send commands to the real connected device. Default false.")]
        bool allowMemberCommand = false,
        [Description("Allow unauthenticated guests to send commands to the real connected device. Default false; requires allowGuest.")]
        bool allowGuestCommand = false,
        [Description("Allow authenticated participants to chat. Default true.")]
        bool allowMemberChat = true,
        [Description("Allow unauthenticated guests to chat. Default true; requires allowGuest.")]
        bool allowGuestChat = true,
        [Description("Maximum participants, 0 for unlimited, otherwise 1-255. Default 10.")]
        int maxParticipants = 10,
        [Description("Only after a confirm_in_chat result and the user's explicit agreement in this conversation: that result's confirmationToken, with the same other arguments. Never invent or reuse it.")]
        string? confirmationToken = null,
        CancellationToken cancellationToken = default) =>
        approval.StartAsync(surface, context, portName, new CoTraceOptions(
            settlementMode, allowGuest, allowMemberCommand, allowGuestCommand, allowMemberChat, allowGuestChat, maxParticipants), confirmationToken, cancellationToken);

    /// <summary>
    /// Each null argument is passed in the patch as null; the description says omitted fields stay
    /// unchanged.
    /// </summary>
    [McpServerTool(Name = "configure_cotrace_share", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = true, UseStructuredContent = true)]
    [Description("Updates the existing CoTrace share's admission, device-command, chat and participant settings. Omitted fields remain unchanged. Command permissions affect real hardware. Settlement mode cannot change while sharing; a different mode is rejected, so stop and start explicitly to change it. LOCAL-ONLY external sharing control.")]
    public static Task<CoTraceResult> Configure(
        IPelrelorControlSurface surface,
        [Description(PortNameDescription)] string? portName = null,
        [Description("Optional HOST_PAY or DUTCH_PAY. Must match the current mode while sharing.")] string? settlementMode = null,
        bool? allowGuest = null,
        bool? allowMemberCommand = null,
        bool? allowGuestCommand = null,
        bool? allowMemberChat = null,
        bool? allowGuestChat = null,
        [Description("Maximum participants, 0 for unlimited, otherwise 1-255. Omit to keep current.")] int? maxParticipants = null,
        CancellationToken cancellationToken = default) =>
        surface.ConfigureCoTraceAsync(new CoTraceOptionsPatch(
            settlementMode, allowGuest, allowMemberCommand, allowGuestCommand, allowMemberChat, allowGuestChat, maxParticipants), portName, cancellationToken);

    /// <summary>
    /// Passes straight to the surface; the statuses the description lists come from
    /// StopCoTraceAsync, not from this method.
    /// </summary>
    [McpServerTool(Name = "stop_cotrace_share", ReadOnly = false, Destructive = true, Idempotent = true, OpenWorld = true, UseStructuredContent = true)]
    [Description("Ends the selected communication document's CoTrace share and returns actual server settlement/remaining credits when available. The share always ends: PELRELOR sends the close request and releases its realtime connection, each with a short time limit. Status stopped means the server confirmed the close and the settlement is final; settlement_pending means the server confirmed the close but the settlement is not available yet; stopped_unconfirmed means the server did not confirm the close (no answer in time or an error), but the share has ended on this PC and the server settles it automatically when it detects the host disconnect. In every case do not retry stopping. Does not disconnect the underlying communication port. An already stopped share is not started or charged again. LOCAL-ONLY external sharing control.")]
    public static Task<CoTraceResult> Stop(
        IPelrelorControlSurface surface,
        [Description(PortNameDescription)] string? portName = null,
        CancellationToken cancellationToken = default) =>
        surface.StopCoTraceAsync(portName, cancellationToken);
}
