using System.Text.Json;
using Refit;

namespace Lantevel.Client;

/// <summary>
/// Reads the server's error answer out of a failed call.
/// </summary>
public static class ApiExceptionExtensions
{
    /// <summary>
    /// The localized message of the <see cref="ErrorResponse"/> code in the body
    /// (<c>{"code": "..."}</c>); <paramref name="fallback"/> when the body carries no code.
    /// </summary>
    public static string ToErrorResponseMessage(this ApiException exception, string fallback)
    {
        try
        {
            using var body = JsonDocument.Parse(exception.Content ?? string.Empty);
            return body.RootElement.ValueKind == JsonValueKind.Object
                && body.RootElement.TryGetProperty("code", out var code)
                && code.GetString() is { Length: > 0 } text
                    ? new ErrorResponse(text).GetErrorMessage()
                    : fallback;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // Not JSON, or a code that is not a string.
            return fallback;
        }
    }
}
