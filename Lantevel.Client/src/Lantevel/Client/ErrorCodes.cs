namespace Lantevel.Client;

/// <summary>
/// Error code constants of server responses (e.g. "COMMON.InvalidUser").
/// </summary>
public static class ErrorCodes
{
    /// <summary>Common error codes</summary>
    public static class Common
    {
        /// <summary>
        /// Values use the form "GROUP.Name"; they must match the server's strings exactly, because
        /// comparison is by exact string.
        /// </summary>
        public const string None = "COMMON.None";
        public const string InvalidUser = "COMMON.InvalidUser";
        public const string NotEnoughCash = "COMMON.NotEnoughCash";
        public const string NoPermission = "COMMON.NoPermission";
        public const string ServerBusy = "COMMON.ServerBusy";
        public const string NoItem = "COMMON.NoItem";
    }

    /// <summary>Pelrelor error codes</summary>
    public static class Pelrelor
    {
        /// <summary>
        /// Returned when a practice conversation cannot start because the session has no free slot.
        /// </summary>
        public const string SessionFull = "PELRELOR.SessionFull";
    }
}
