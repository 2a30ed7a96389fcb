using System.Text.Json;
using System.Text.Json.Nodes;
using Lantevel.AI.Models.Messages;
using Lantevel.AI.Services.Base;

namespace Lantevel.AI.Services.Anthropic;

/// <summary>
/// Chat over the Anthropic Messages API (POST /v1/messages, streamed).
/// </summary>
public sealed class AnthropicService(string apiKey, string model, HttpClient httpClient) : AIService(apiKey, model, httpClient)
{
    private const string Endpoint = "https://api.anthropic.com/v1/messages";
    private const string ApiVersion = "2023-06-01";

    protected override HttpRequestMessage CreateRequest(IReadOnlyList<Message> history, AiToolbox? functions)
    {
        // Tool results travel as user content; consecutive messages of one role are joined, since
        // the API expects user and assistant turns to alternate.
        var messages = new JsonArray();
        string? lastRole = null;
        JsonArray? lastContent = null;
        foreach (var message in history)
        {
            var role = message.Role == ActorRole.Assistant ? "assistant" : "user";
            var blocks = new List<JsonNode>();
            if (message.Role == ActorRole.Function)
            {
                blocks.Add(new JsonObject { ["type"] = "tool_result", ["tool_use_id"] = message.FunctionCallId, ["content"] = message.Content });
            }
            else
            {
                if (message.Content.Length > 0)
                {
                    blocks.Add(new JsonObject { ["type"] = "text", ["text"] = message.Content });
                }
                foreach (var call in message.FunctionCalls)
                {
                    blocks.Add(new JsonObject { ["type"] = "tool_use", ["id"] = call.Id, ["name"] = call.Name, ["input"] = ArgumentsObject(call.Arguments) });
                }
            }
            if (blocks.Count == 0)
            {
                continue;
            }

            if (role != lastRole || lastContent is null)
            {
                lastContent = [];
                messages.Add(new JsonObject { ["role"] = role, ["content"] = lastContent });
                lastRole = role;
            }
            foreach (var block in blocks)
            {
                lastContent.Add(block);
            }
        }

        var body = new JsonObject
        {
            ["model"] = Model,
            ["max_tokens"] = MaxTokens,
            ["messages"] = messages,
            ["stream"] = true,
        };
        if (functions is not null)
        {
            body["tools"] = new JsonArray(functions.Tools.Select(tool => (JsonNode)new JsonObject
            {
                ["name"] = tool.Name,
                ["description"] = tool.Description,
                ["input_schema"] = tool.ParametersSchema(),
            }).ToArray());
        }

        var request = JsonPost(Endpoint, body);
        request.Headers.Add("anthropic-version", ApiVersion);
        if (ApiKey.Length > 0)
        {
            request.Headers.Add("x-api-key", ApiKey);
        }
        return request;
    }

    protected override string? ReadEvent(JsonElement data, StreamTurn turn)
    {
        switch (data.TryGetProperty("type", out var type) ? type.GetString() : null)
        {
            case "content_block_start":
                var block = data.GetProperty("content_block");
                if (block.GetProperty("type").GetString() == "tool_use")
                {
                    var call = turn.Call(data.GetProperty("index").GetInt32());
                    call.Id = block.GetProperty("id").GetString() ?? string.Empty;
                    call.Name = block.GetProperty("name").GetString() ?? string.Empty;
                }
                return null;
            case "content_block_delta":
                var delta = data.GetProperty("delta");
                switch (delta.GetProperty("type").GetString())
                {
                    case "text_delta":
                        var text = delta.GetProperty("text").GetString();
                        turn.Text.Append(text);
                        return text;
                    case "input_json_delta":
                        turn.Call(data.GetProperty("index").GetInt32()).Arguments.Append(delta.GetProperty("partial_json").GetString());
                        return null;
                }
                return null;
            case "error":
                turn.Error = ErrorMessage(data);
                return null;
            default:
                return null;
        }
    }
}
