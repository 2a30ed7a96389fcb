using System.Text.Json;
using System.Text.Json.Nodes;
using Lantevel.AI.Models.Messages;
using Lantevel.AI.Services.Base;

namespace Lantevel.AI.Services.OpenAI;

/// <summary>
/// Chat over the OpenAI Chat Completions API (POST /v1/chat/completions, streamed).
/// </summary>
public sealed class OpenAIService(string apiKey, string model, HttpClient httpClient) : AIService(apiKey, model, httpClient)
{
    private const string Endpoint = "https://api.openai.com/v1/chat/completions";

    protected override HttpRequestMessage CreateRequest(IReadOnlyList<Message> history, AiToolbox? functions)
    {
        var messages = new JsonArray();
        foreach (var message in history)
        {
            messages.Add(message.Role switch
            {
                ActorRole.Function => new JsonObject { ["role"] = "tool", ["tool_call_id"] = message.FunctionCallId, ["content"] = message.Content },
                ActorRole.Assistant when message.FunctionCalls.Count > 0 => new JsonObject
                {
                    ["role"] = "assistant",
                    ["content"] = message.Content.Length > 0 ? message.Content : null,
                    ["tool_calls"] = new JsonArray(message.FunctionCalls.Select(call => (JsonNode)new JsonObject
                    {
                        ["id"] = call.Id,
                        ["type"] = "function",
                        ["function"] = new JsonObject { ["name"] = call.Name, ["arguments"] = call.Arguments },
                    }).ToArray()),
                },
                ActorRole.Assistant => new JsonObject { ["role"] = "assistant", ["content"] = message.Content },
                _ => new JsonObject { ["role"] = "user", ["content"] = message.Content },
            });
        }

        var body = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = messages,
            ["max_completion_tokens"] = MaxTokens,
            ["stream"] = true,
        };
        if (functions is not null)
        {
            body["tools"] = new JsonArray(functions.Tools.Select(tool => (JsonNode)new JsonObject
            {
                ["type"] = "function",
                ["function"] = new JsonObject
                {
                    ["name"] = tool.Name,
                    ["description"] = tool.Description,
                    ["parameters"] = tool.ParametersSchema(),
                },
            }).ToArray());
        }

        var request = JsonPost(Endpoint, body);
        if (ApiKey.Length > 0)
        {
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", ApiKey);
        }
        return request;
    }

    protected override string? ReadEvent(JsonElement data, StreamTurn turn)
    {
        if (ErrorMessage(data) is { } error)
        {
            turn.Error = error;
            return null;
        }
        if (!data.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0 ||
            !choices[0].TryGetProperty("delta", out var delta))
        {
            return null;
        }

        if (delta.TryGetProperty("tool_calls", out var toolCalls) && toolCalls.ValueKind == JsonValueKind.Array)
        {
            // The first piece of a call brings its id and name; later pieces add to the arguments.
            foreach (var piece in toolCalls.EnumerateArray())
            {
                var call = turn.Call(piece.TryGetProperty("index", out var index) ? index.GetInt32() : 0);
                if (piece.TryGetProperty("id", out var id) && id.GetString() is { Length: > 0 } callId)
                {
                    call.Id = callId;
                }
                if (piece.TryGetProperty("function", out var function))
                {
                    if (function.TryGetProperty("name", out var name) && name.GetString() is { Length: > 0 } callName)
                    {
                        call.Name = callName;
                    }
                    if (function.TryGetProperty("arguments", out var arguments))
                    {
                        call.Arguments.Append(arguments.GetString());
                    }
                }
            }
        }

        if (delta.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.String)
        {
            var text = content.GetString();
            turn.Text.Append(text);
            return text;
        }
        return null;
    }
}
