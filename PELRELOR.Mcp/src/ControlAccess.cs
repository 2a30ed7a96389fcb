using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace PELRELOR.Mcp;

/// <summary>
/// Control tools are only for MCP clients on the same PC: a client connecting from another address
/// sees and may call only the tools marked read-only. The CoTrace tools are not read-only, so they
/// stay local as well.
/// </summary>
internal static class ControlAccess
{
    private const string LocalOnlyMessage =
        "This tool is available only to MCP clients running on the same PC as PELRELOR.";

    /// <summary>
    /// Leaves only the read-only tools in the list a remote client gets.
    /// </summary>
    public static McpRequestHandler<ListToolsRequestParams, ListToolsResult> FilterListTools(
        McpRequestHandler<ListToolsRequestParams, ListToolsResult> next) => async (request, cancellationToken) =>
    {
        var result = await next(request, cancellationToken).ConfigureAwait(false);
        if (!IsLocal(request.Services))
            result.Tools = result.Tools.Where(tool => tool.Annotations?.ReadOnlyHint == true).ToList();
        return result;
    };

    /// <summary>
    /// Answers a remote client's call of any tool that is not read-only with an error result,
    /// without running the tool.
    /// </summary>
    public static McpRequestHandler<CallToolRequestParams, CallToolResult> FilterCallTool(
        McpRequestHandler<CallToolRequestParams, CallToolResult> next) => (request, cancellationToken) =>
        IsLocal(request.Services)
        || request.MatchedPrimitive is McpServerTool { ProtocolTool.Annotations.ReadOnlyHint: true }
            ? next(request, cancellationToken)
            : ValueTask.FromResult(new CallToolResult
            {
                IsError = true,
                Content = [new TextContentBlock { Text = LocalOnlyMessage }]
            });

    /// <summary>
    /// A request is local when its HTTP connection comes from a loopback address.
    /// </summary>
    private static bool IsLocal(IServiceProvider? services) =>
        services?.GetService<IHttpContextAccessor>()?.HttpContext?.Connection.RemoteIpAddress is { } address
        && IPAddress.IsLoopback(address);
}
