using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PELRELOR.Common;
using PELRELOR.Contracts.Control;

namespace PELRELOR.Mcp.Clients;

/// <summary>
/// Claude Desktop: an "mcpServers" entry in claude_desktop_config.json in Claude's app-data
/// folder. That file only takes command-line (stdio) servers, so the entry runs the mcp-remote
/// bridge against this server's URL.
/// </summary>
internal sealed class ClaudeDesktopConfig : IMcpClientConfig
{
    private const string EntryName = "pelrelor";

    private readonly string _directory;

    public ClaudeDesktopConfig()
        : this(OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", "Claude")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Claude"))
    {
    }

    /// <param name="directory">Claude's app-data folder; it exists once Claude Desktop was installed and run.</param>
    internal ClaudeDesktopConfig(string directory) => _directory = directory;

    public string Name => "claude-desktop";

    private string ConfigPath => Path.Combine(_directory, "claude_desktop_config.json");

    public McpClientLink GetStatus(string serverUrl)
    {
        if (!Directory.Exists(_directory))
            return new(Name, McpClientLinkState.NotInstalled);
        try
        {
            return Linked(Read(), serverUrl);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return Failed(McpClientFailure.SettingsUnreadable, ex);
        }
    }

    public Task<McpClientLink> RegisterAsync(string serverUrl, CancellationToken cancellationToken) =>
        ChangeAsync(serverUrl, register: true, cancellationToken);

    public Task<McpClientLink> UnregisterAsync(string serverUrl, CancellationToken cancellationToken) =>
        ChangeAsync(serverUrl, register: false, cancellationToken);

    /// <summary>
    /// Reads the config, sets or removes this server's "mcpServers" entry and, if that changed
    /// anything, writes the file back whole, keeping every other setting. A file that is not valid
    /// JSON is left untouched.
    /// </summary>
    private Task<McpClientLink> ChangeAsync(string serverUrl, bool register, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!Directory.Exists(_directory))
            return Task.FromResult(new McpClientLink(Name, McpClientLinkState.NotInstalled));
        JsonObject config;
        try
        {
            config = Read();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return Task.FromResult(Failed(McpClientFailure.SettingsUnreadable, ex));
        }

        var before = config.ToJsonString();
        if (config["mcpServers"] is JsonObject servers)
        {
            if (register)
                servers[EntryName] = Entry(serverUrl);
            else
                servers.Remove(EntryName);
        }
        else if (register)
        {
            config["mcpServers"] = new JsonObject { [EntryName] = Entry(serverUrl) };
        }
        try
        {
            if (config.ToJsonString() != before)
                AtomicFile.WriteAllText(ConfigPath,
                    config.ToJsonString(new JsonSerializerOptions { WriteIndented = true }),
                    new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch (UnauthorizedAccessException ex)
        {
            return Task.FromResult(Failed(McpClientFailure.SettingsReadOnly, ex));
        }
        catch (IOException ex)
        {
            return Task.FromResult(Failed(McpClientFailure.SettingsNotChanged, ex));
        }
        return Task.FromResult(Linked(config, serverUrl));
    }

    private static JsonObject Entry(string serverUrl) => new()
    {
        ["command"] = "npx",
        ["args"] = new JsonArray("-y", "mcp-remote", serverUrl)
    };

    /// <summary>
    /// A missing file reads as an empty config.
    /// </summary>
    private JsonObject Read() =>
        File.Exists(ConfigPath)
            ? JsonNode.Parse(File.ReadAllText(ConfigPath)) as JsonObject
              ?? throw new JsonException("The Claude Desktop config is not a JSON object.")
            : new JsonObject();

    /// <summary>
    /// Connected when this server's entry runs against exactly this URL.
    /// </summary>
    private McpClientLink Linked(JsonObject config, string serverUrl)
    {
        var connected = config["mcpServers"]?[EntryName]?["args"] is JsonArray args
            && args.Any(arg => arg is JsonValue value && value.TryGetValue(out string? text) && text == serverUrl);
        return new(Name, connected ? McpClientLinkState.Connected : McpClientLinkState.NotConnected, ConfigPath);
    }

    private McpClientLink Failed(McpClientFailure failure, Exception ex) =>
        new(Name, McpClientLinkState.Failed, ex.Message, failure);
}
