namespace Lantevel.Client.Auth;

/// <summary>
/// Raised when a login ends: the server's user on success, the message and exception otherwise.
/// </summary>
public class AuthenticationEventArgs : EventArgs
{
    public bool Success { get; set; }
    public UserDto? User { get; set; }
    public Exception? Exception { get; set; }
    public string? ErrorMessage { get; set; }
}
