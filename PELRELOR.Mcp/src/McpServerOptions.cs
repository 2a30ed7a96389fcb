namespace PELRELOR.Mcp;

public sealed class McpServerOptions
{
    /// <summary>
    /// Loopback by default, so the server runs without a token unless the bind address is changed.
    /// </summary>
    public string BindAddress { get; set; } = "127.0.0.1";
    /// <summary>
    /// Must be 0 to 65535; 0 lets the OS choose a free port.
    /// </summary>
    public int Port { get; set; } = 5599;
    public string Path { get; set; } = "/mcp";

    /// <summary>
    /// Bearer token clients must present in the Authorization header
    /// (Authorization: Bearer &lt;token&gt;). Required when BindAddress is not
    /// a loopback address.
    /// </summary>
    public string? AuthToken { get; set; }
}
