// Stand-in for the maker's AI routes: the credit check and usage settlement (/ai/v1/consume) and
// the proxy to Anthropic and OpenAI. A plain stand-in with no model: the reply is the last user
// message echoed with a fixed prefix, sent in the provider's own wire format (SSE when streamed).
// Written from PELRELOR's calls and the providers' public API formats, not the maker's code.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PELRELOR.Backend.Stub;

/// <summary>Ready asks for the credit check before a reply; Complete settles the reply's usage.</summary>
internal enum StreamState { Ready, Complete }

/// <summary>Why a consume request was refused, as the app's AIRequestAlarmCode numbers it.</summary>
internal enum AiAlarmCode { None, EmptyText, InsufficientCash, BusyModel, InvalidModel, OtherError }

internal sealed record AiMessage(string? Role, string? Content);

internal sealed record AiRequest(string? Model, StreamState State, List<AiMessage>? Messages);

/// <summary>The AI routes.</summary>
internal static class AiRoutes
{
    /// <summary>Price of one estimated token (about four characters) of prompt or reply.</summary>
    public const decimal CreditsPerToken = 0.001m;

    /// <summary>What every reply starts with, before the echoed question.</summary>
    public const string ReplyPrefix = "Echo: ";

    public static void MapAi(this WebApplication app)
    {
        app.MapPost("/PELRELOR/ai/v1/consume", (HttpContext context, AuthStore auth, CreditLedger ledger, AiRequest request) =>
        {
            if (auth.UserOf(context) is null) return Refusal.Unauthorized();
            if (string.IsNullOrWhiteSpace(request.Model)) return Answer(false, AiAlarmCode.InvalidModel, ledger.Balance);
            if (request.Messages is not { } messages || messages.All(message => string.IsNullOrWhiteSpace(message.Content)))
                return Answer(false, AiAlarmCode.EmptyText, ledger.Balance);
            if (request.State == StreamState.Ready)
                return ledger.Balance > 0 ? Answer(true, AiAlarmCode.None, ledger.Balance) : Answer(false, AiAlarmCode.InsufficientCash, ledger.Balance);

            // Complete: the last assistant message is the reply; everything else was its prompt.
            int reply = messages.FindLastIndex(message => string.Equals(message.Role, "assistant", StringComparison.OrdinalIgnoreCase));
            int output = reply < 0 ? 0 : Tokens(messages[reply].Content);
            int input = messages.Where((_, index) => index != reply).Sum(message => Tokens(message.Content));
            var (_, balance) = ledger.Charge("AIUsage", (input + output) * CreditsPerToken,
                new { model = request.Model, inputTokens = input, outputTokens = output });
            return Answer(true, AiAlarmCode.None, balance);
        });

        app.MapPost("/PELRELOR/ai/proxy/anthropic/{**path}", (HttpContext context, string path, AuthStore auth, CreditLedger ledger) =>
            ProxyAsync(context, path == "v1/messages", auth, ledger, Anthropic));
        app.MapPost("/PELRELOR/ai/proxy/openai/{**path}", (HttpContext context, string path, AuthStore auth, CreditLedger ledger) =>
            ProxyAsync(context, path == "v1/chat/completions", auth, ledger, OpenAi));
    }

    private static IResult Answer(bool success, AiAlarmCode alarm, decimal balance) =>
        Results.Json(new { success, alarmCode = alarm, remainedCash = balance });

    /// <summary>A provider's side of the proxy: its error shapes and its reply format.</summary>
    private sealed record Provider(
        Func<string, string, object> Error,
        Func<int, int> ErrorStatus,
        Func<HttpResponse, JsonElement, string, int, Task> ReplyAsync);

    /// <summary>The proxy checks sign-in and credits like the backend, then answers with the echo.</summary>
    private static async Task ProxyAsync(HttpContext context, bool knownPath, AuthStore auth, CreditLedger ledger, Provider provider)
    {
        var (status, kind, message) = auth.UserOf(context) is null ? (401, "authentication_error", "Sign in to use the AI proxy.")
            : !knownPath ? (404, "not_found_error", "This proxy serves only the chat endpoint.")
            : ledger.Balance <= 0 ? (402, "insufficient_credits", "Your credit balance is too low to access the API.")
            : (200, string.Empty, string.Empty);
        if (status != 200)
        {
            context.Response.StatusCode = provider.ErrorStatus(status);
            await context.Response.WriteAsJsonAsync(provider.Error(kind, message));
            return;
        }

        var body = await AuthRoutes.ReadJsonAsync(context.Request);
        var messages = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("messages", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().ToList() : [];
        var question = messages.LastOrDefault(item => Text(item, "role") == "user") is { ValueKind: JsonValueKind.Object } last
            ? Content(last).Trim() : string.Empty;
        int input = messages.Sum(item => Tokens(Content(item)));
        await provider.ReplyAsync(context.Response, body, ReplyPrefix + (question.Length > 0 ? question : "(no text)"), input);
    }

    private static readonly Provider Anthropic = new(
        (kind, message) => new { type = "error", error = new { type = kind == "insufficient_credits" ? "invalid_request_error" : kind, message } },
        // Anthropic answers a too-low balance with 400.
        status => status == 402 ? 400 : status,
        async (response, request, reply, input) =>
        {
            var id = "msg_" + Id();
            var model = Text(request, "model");
            var chunks = Chunks(reply);
            if (!Streamed(request))
            {
                await response.WriteAsJsonAsync(new
                {
                    id, type = "message", role = "assistant", model,
                    content = new[] { new { type = "text", text = reply } },
                    stop_reason = "end_turn", stop_sequence = (string?)null,
                    usage = new { input_tokens = input, output_tokens = chunks.Count },
                });
                return;
            }
            StartEvents(response);
            await EventAsync(response, "message_start", new
            {
                type = "message_start",
                message = new
                {
                    id, type = "message", role = "assistant", model, content = Array.Empty<object>(),
                    stop_reason = (string?)null, stop_sequence = (string?)null,
                    usage = new { input_tokens = input, output_tokens = 1 },
                },
            });
            await EventAsync(response, "content_block_start", new { type = "content_block_start", index = 0, content_block = new { type = "text", text = string.Empty } });
            foreach (var chunk in chunks)
                await EventAsync(response, "content_block_delta", new { type = "content_block_delta", index = 0, delta = new { type = "text_delta", text = chunk } });
            await EventAsync(response, "content_block_stop", new { type = "content_block_stop", index = 0 });
            await EventAsync(response, "message_delta", new
            {
                type = "message_delta",
                delta = new { stop_reason = "end_turn", stop_sequence = (string?)null },
                usage = new { output_tokens = chunks.Count },
            });
            await EventAsync(response, "message_stop", new { type = "message_stop" });
        });

    private static readonly Provider OpenAi = new(
        (kind, message) => new { error = new { message, type = kind == "insufficient_credits" ? "insufficient_quota" : kind, param = (string?)null, code = kind == "insufficient_credits" ? "insufficient_quota" : kind } },
        // OpenAI answers an exhausted quota with 429.
        status => status == 402 ? 429 : status,
        async (response, request, reply, input) =>
        {
            var id = "chatcmpl-" + Id();
            var model = Text(request, "model");
            var created = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var chunks = Chunks(reply);
            var usage = new { prompt_tokens = input, completion_tokens = chunks.Count, total_tokens = input + chunks.Count };
            if (!Streamed(request))
            {
                await response.WriteAsJsonAsync(new
                {
                    id, @object = "chat.completion", created, model,
                    choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
                    usage,
                });
                return;
            }
            StartEvents(response);
            object Chunk(object delta, string? finish) => new
            {
                id, @object = "chat.completion.chunk", created, model,
                choices = new[] { new { index = 0, delta, finish_reason = finish } },
            };
            await EventAsync(response, null, Chunk(new { role = "assistant", content = string.Empty }, null));
            foreach (var chunk in chunks)
                await EventAsync(response, null, Chunk(new { content = chunk }, null));
            await EventAsync(response, null, Chunk(new { }, "stop"));
            if (request.TryGetProperty("stream_options", out var streamOptions) && streamOptions.ValueKind == JsonValueKind.Object
                && streamOptions.TryGetProperty("include_usage", out var include) && include.ValueKind == JsonValueKind.True)
                await EventAsync(response, null, new { id, @object = "chat.completion.chunk", created, model, choices = Array.Empty<object>(), usage });
            await response.WriteAsync("data: [DONE]\n\n");
            await response.Body.FlushAsync();
        });

    private static bool Streamed(JsonElement request) =>
        request.TryGetProperty("stream", out var stream) && stream.ValueKind == JsonValueKind.True;

    private static void StartEvents(HttpResponse response)
    {
        response.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
    }

    private static async Task EventAsync(HttpResponse response, string? name, object data)
    {
        await response.WriteAsync((name is null ? string.Empty : $"event: {name}\n") + "data: " + JsonSerializer.Serialize(data) + "\n\n");
        await response.Body.FlushAsync();
    }

    /// <summary>The reply in word-sized pieces, as a model streams it.</summary>
    private static List<string> Chunks(string reply) => Regex.Matches(reply, @"\S+\s*").Select(match => match.Value).ToList();

    /// <summary>A message's text: a plain string, or the text parts of a content array.</summary>
    private static string Content(JsonElement message)
    {
        if (message.ValueKind != JsonValueKind.Object || !message.TryGetProperty("content", out var content)) return string.Empty;
        if (content.ValueKind == JsonValueKind.String) return content.GetString()!;
        return content.ValueKind != JsonValueKind.Array ? string.Empty
            : string.Concat(content.EnumerateArray().Where(part => Text(part, "type") == "text").Select(part => Text(part, "text")));
    }

    private static string Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()! : string.Empty;

    private static int Tokens(string? text) => string.IsNullOrEmpty(text) ? 0 : (text.Length + 3) / 4;

    private static string Id() => Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
}
