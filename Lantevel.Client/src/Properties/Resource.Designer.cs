namespace Lantevel.Client.Properties;

/// <summary>
/// Strings of the client, read from Resource.resx for the current UI culture.
/// </summary>
public class Resource
{
    private static global::System.Resources.ResourceManager resourceMan;

    internal Resource()
    {
    }

    /// <summary>The resource manager over Resource.resx.</summary>
    public static global::System.Resources.ResourceManager ResourceManager =>
        resourceMan ??= new global::System.Resources.ResourceManager("Lantevel.Client.Properties.Resource", typeof(Resource).Assembly);

    /// <summary>Culture the strings are read for; the current UI culture when null.</summary>
    public static global::System.Globalization.CultureInfo Culture { get; set; }

    /// <summary>Looks up a localized string similar to Success.</summary>
    public static string None => ResourceManager.GetString("None", Culture);

    /// <summary>Looks up a localized string similar to Invalid user.</summary>
    public static string InvalidUser => ResourceManager.GetString("InvalidUser", Culture);

    /// <summary>Looks up a localized string similar to Not enough balance.</summary>
    public static string NotEnoughCash => ResourceManager.GetString("NotEnoughCash", Culture);

    /// <summary>Looks up a localized string similar to You do not have permission.</summary>
    public static string NoPermission => ResourceManager.GetString("NoPermission", Culture);

    /// <summary>Looks up a localized string similar to The server is busy. Please try again later.</summary>
    public static string ServerBusy => ResourceManager.GetString("ServerBusy", Culture);

    /// <summary>Looks up a localized string similar to The product does not exist.</summary>
    public static string NoItem => ResourceManager.GetString("NoItem", Culture);

    /// <summary>Looks up a localized string similar to The session is full.</summary>
    public static string SessionFull => ResourceManager.GetString("SessionFull", Culture);

    /// <summary>Looks up a localized string similar to An unknown error occurred.</summary>
    public static string UnknownError => ResourceManager.GetString("UnknownError", Culture);

    /// <summary>Looks up a localized string similar to Could not open a local port for the sign-in callback.</summary>
    public static string CallbackPortBindFailed => ResourceManager.GetString("CallbackPortBindFailed", Culture);

    /// <summary>Looks up a localized string similar to Sign-in complete</summary>
    public static string LoginResultSucceededTitle => ResourceManager.GetString("LoginResultSucceededTitle", Culture);

    /// <summary>Looks up a localized string similar to You can close this window and return to the app.</summary>
    public static string LoginResultSucceededMessage => ResourceManager.GetString("LoginResultSucceededMessage", Culture);

    /// <summary>Looks up a localized string similar to Sign-in failed</summary>
    public static string LoginResultFailedTitle => ResourceManager.GetString("LoginResultFailedTitle", Culture);

    /// <summary>Looks up a localized string similar to Return to the app and try again.</summary>
    public static string LoginResultFailedMessage => ResourceManager.GetString("LoginResultFailedMessage", Culture);
}
