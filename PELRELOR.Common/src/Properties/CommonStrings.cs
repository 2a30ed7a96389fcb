namespace PELRELOR.Common.Properties;

[System.CodeDom.Compiler.GeneratedCode("pelrelor-l10n-assemble", "1.0")]
internal static class CommonStrings
{
    private static System.Resources.ResourceManager? resourceMan;
    private static System.Globalization.CultureInfo? resourceCulture;

    public static System.Resources.ResourceManager ResourceManager =>
        resourceMan ??= new System.Resources.ResourceManager(
            "PELRELOR.Common.Properties.CommonStrings",
            typeof(CommonStrings).Assembly);

    public static System.Globalization.CultureInfo? Culture
    {
        get => resourceCulture;
        set => resourceCulture = value;
    }

    public static string Com_AsciiInputRange => GetString("Com_AsciiInputRange");

    public static string Com_ClipboardFormatUnsupported => GetString("Com_ClipboardFormatUnsupported");

    public static string Com_ClipboardInvalidHex => GetString("Com_ClipboardInvalidHex");

    public static string Com_ClipboardTooLarge => GetString("Com_ClipboardTooLarge");

    public static string Com_ColorComponentCount => GetString("Com_ColorComponentCount");

    public static string Com_ColorComponentRange => GetString("Com_ColorComponentRange");

    public static string Com_ColorFormatInvalid => GetString("Com_ColorFormatInvalid");

    public static string Com_HexPairsRequired => GetString("Com_HexPairsRequired");

    public static string Com_KeychainCallFailedError => GetString("Com_KeychainCallFailedError");

    public static string Com_KeychainCallFailedStatus => GetString("Com_KeychainCallFailedStatus");

    public static string Com_KeychainDeleteRefused => GetString("Com_KeychainDeleteRefused");

    public static string Com_KeychainInUse => GetString("Com_KeychainInUse");

    public static string Com_KeychainItemUnreadable => GetString("Com_KeychainItemUnreadable");

    public static string Com_KeychainLoginTooLarge => GetString("Com_KeychainLoginTooLarge");

    public static string Com_KeychainMemoryOnly => GetString("Com_KeychainMemoryOnly");

    public static string Com_KeychainNoDescription => GetString("Com_KeychainNoDescription");

    public static string Com_KeychainOperationAdd => GetString("Com_KeychainOperationAdd");

    public static string Com_KeychainOperationDelete => GetString("Com_KeychainOperationDelete");

    public static string Com_KeychainOperationRead => GetString("Com_KeychainOperationRead");

    public static string Com_KeychainOperationUpdate => GetString("Com_KeychainOperationUpdate");

    public static string Com_KeychainPromptsPossible => GetString("Com_KeychainPromptsPossible");

    public static string Com_KeychainSignatureUnreadable => GetString("Com_KeychainSignatureUnreadable");

    public static string Com_KeychainSignerNone => GetString("Com_KeychainSignerNone");

    public static string Com_KeychainStatusError => GetString("Com_KeychainStatusError");

    public static string Com_LogFileIsLink => GetString("Com_LogFileIsLink");

    public static string Com_LogFolderIsLink => GetString("Com_LogFolderIsLink");

    public static string Com_LogLevelCritical => GetString("Com_LogLevelCritical");

    public static string Com_LogLevelError => GetString("Com_LogLevelError");

    public static string Com_LogLevelInformation => GetString("Com_LogLevelInformation");

    public static string Com_LogLevelWarning => GetString("Com_LogLevelWarning");

    public static string Com_SaveFolderNotFound => GetString("Com_SaveFolderNotFound");

    public static string Com_SearchDataChanged => GetString("Com_SearchDataChanged");

    public static string Com_SearchPatternEmpty => GetString("Com_SearchPatternEmpty");

    public static string Com_SftpDownloadCleanupFailed => GetString("Com_SftpDownloadCleanupFailed");

    public static string Com_SftpDownloadLimit => GetString("Com_SftpDownloadLimit");

    public static string Com_SshAuthenticationFailed => GetString("Com_SshAuthenticationFailed");

    public static string Com_SshCommandOutputLimit => GetString("Com_SshCommandOutputLimit");

    public static string Com_SshConnectionRefused => GetString("Com_SshConnectionRefused");

    public static string Com_SshHostKeyChanged => GetString("Com_SshHostKeyChanged");

    public static string Com_SshHostKeyPinFailed => GetString("Com_SshHostKeyPinFailed");

    public static string Com_SshHostNotFound => GetString("Com_SshHostNotFound");

    public static string Com_SshOperationCleanupFailed => GetString("Com_SshOperationCleanupFailed");

    public static string Com_SshTimedOut => GetString("Com_SshTimedOut");

    public static string Com_SshWorkspaceCleanupFailed => GetString("Com_SshWorkspaceCleanupFailed");

    public static string Com_TempFileCleanupFailed => GetString("Com_TempFileCleanupFailed");

    public static string Com_TimestampFormatControlChars => GetString("Com_TimestampFormatControlChars");

    public static string Com_TimestampFormatInvalid => GetString("Com_TimestampFormatInvalid");

    public static string Com_TimestampFormatLength => GetString("Com_TimestampFormatLength");

    private static string GetString(string name)
    {
        return ResourceManager.GetString(name, resourceCulture)!;
    }
}
