/*
 * Keeps the app's runtime state (layout flag, signed-in user, ad flag) and derives file and folder
 * locations from the roots of an injected IStoragePaths. Root properties read through to that
 * object on every access. The others are built with Path.Combine under AppDataRoot,
 * NewAppDataRoot, CacheRoot or UserAppDataRoot, so nothing is cached and no folder is created
 * here. Login state and cash are recomputed from User on each read.
 */
using System;
using System.IO;

namespace PELRELOR.Contracts;

public class AppConfiguration
{
    private readonly IStoragePaths _storagePaths;

    /// <summary>
    /// True while CacheRoot is absent, so it stays true until some other code creates that folder
    /// and turns true again if the folder is deleted.
    /// </summary>
    public bool IsFirstExecute
        => !Directory.Exists(CacheRoot);

    public bool IsLayoutLoaded { get; set; }
    public UserDto? User { get; set; }

    /// <summary>
    /// A User whose UserName is null, empty or whitespace counts as logged out.
    /// </summary>
    public bool IsLogin
        => User != null && !string.IsNullOrWhiteSpace(User.UserName);

    /// <summary>
    /// The ! is covered by IsLogin's null check; any logged-out state, including a User with a
    /// blank name, reads as 0.
    /// </summary>
    public decimal Cash
        => IsLogin ? User!.Cash : 0.0m;

    public bool IsShowAds { get; set; } = true;
    public AppConfiguration(IStoragePaths storagePaths)
    {
        // Rejected here because every root and derived path reads through this object.
        _storagePaths = storagePaths ?? throw new ArgumentNullException(nameof(storagePaths));
    }

    // 전체 지원 경로
    public string BasePath => _storagePaths.BasePath;
    public string AppDataRoot => _storagePaths.AppDataRoot;
    public string NewAppDataRoot => _storagePaths.NewAppDataRoot;
    public string CacheRoot => _storagePaths.CacheRoot;
    public string UserPersistentRoot => _storagePaths.UserPersistentRoot;

    public string TempFilesDir => Path.Combine(CacheRoot, "temp_files");
    public string RefreshTokenPath => AppDataRoot;

    // 기존 AppData 경로 -> 스크립트, 로그, db 등 폴더
    public string ScriptDir => Path.Combine(AppDataRoot, "script");
    /// <summary>
    /// Unlike its neighbours this is a file path, not a folder.
    /// </summary>
    public string Repository => Path.Combine(AppDataRoot, "PELRELOR.db");
    public string SystemLogDir => Path.Combine(AppDataRoot, "system-logs");
    public string FileLogDir => Path.Combine(AppDataRoot, "data-logs");
    /// <summary>
    /// Log folders nest, e.g. COM port logs land in AppDataRoot/data-logs/comport-logs.
    /// </summary>
    public string COMPortLogDir => Path.Combine(FileLogDir, "comport-logs");
    public string AILogDir => Path.Combine(FileLogDir, "ai-logs");
    public string TerminalLogDir => Path.Combine(FileLogDir, "terminal-logs");
    public string ReceiptsDir => Path.Combine(AppDataRoot, "receipts");
    public string CredentialDir => Path.Combine(AppDataRoot, "login-auth");
    public string DataSenderDir => Path.Combine(AppDataRoot, "data-sender");
    /// <summary>
    /// Same folder name as DataSenderDir, but under NewAppDataRoot.
    /// </summary>
    public string NewDataSenderDir => Path.Combine(NewAppDataRoot, "data-sender");

    public string UserAppDataRoot => _storagePaths.UserAppDataRoot;
    public string UserComPortSettingsDir => Path.Combine(UserAppDataRoot, "comport-settings");

    public string TCPScriptDir => Path.Combine(ScriptDir, "tcp-script");
    public string SendDataToSerialScriptDir => Path.Combine(ScriptDir, "send-data-to-serial-script");

    public string LayoutFilePath => Path.Combine(AppDataRoot, "layout.xml");
    public string ThemeFilePath => Path.Combine(AppDataRoot, "theme.tm");
    public string CustomFilePath => Path.Combine(AppDataRoot, "customizing.json");
    public string MacroFilePath => Path.Combine(AppDataRoot, "macro.json");
    public string MacroHighlightMigrationFilePath => Path.Combine(AppDataRoot, "macro-highlight-migration.json");
    public string SessionFilePath => Path.Combine(AppDataRoot, "session.json");
    public string LocalConnectionProfilesFilePath => Path.Combine(AppDataRoot, "local-connections.json");
    public string McpConfigFilePath => Path.Combine(AppDataRoot, "mcp.json");
}
