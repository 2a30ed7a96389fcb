namespace PELRELOR.Script.Properties;

[global::System.CodeDom.Compiler.GeneratedCodeAttribute("pelrelor-l10n-assemble", "1.0")]
internal static class ScriptStrings
{
    private static global::System.Resources.ResourceManager resourceMan = null!;

    private static global::System.Globalization.CultureInfo resourceCulture = null!;

    public static global::System.Resources.ResourceManager ResourceManager =>
        resourceMan ?? (resourceMan = new global::System.Resources.ResourceManager(
            "PELRELOR.Script.Properties.ScriptStrings",
            typeof(ScriptStrings).Assembly));

    public static global::System.Globalization.CultureInfo Culture
    {
        get => resourceCulture;
        set => resourceCulture = value;
    }

    public static string Ed_CompletionKeyword => ResourceManager.GetString("Ed_CompletionKeyword", resourceCulture);

    public static string Ed_CompletionOverloads => ResourceManager.GetString("Ed_CompletionOverloads", resourceCulture);

    public static string Ed_InvalidEditRange => ResourceManager.GetString("Ed_InvalidEditRange", resourceCulture);

    public static string Ed_QuickInfoKindAlias => ResourceManager.GetString("Ed_QuickInfoKindAlias", resourceCulture);

    public static string Ed_QuickInfoKindConstructor => ResourceManager.GetString("Ed_QuickInfoKindConstructor", resourceCulture);

    public static string Ed_QuickInfoKindEvent => ResourceManager.GetString("Ed_QuickInfoKindEvent", resourceCulture);

    public static string Ed_QuickInfoKindField => ResourceManager.GetString("Ed_QuickInfoKindField", resourceCulture);

    public static string Ed_QuickInfoKindLocal => ResourceManager.GetString("Ed_QuickInfoKindLocal", resourceCulture);

    public static string Ed_QuickInfoKindMethod => ResourceManager.GetString("Ed_QuickInfoKindMethod", resourceCulture);

    public static string Ed_QuickInfoKindNamespace => ResourceManager.GetString("Ed_QuickInfoKindNamespace", resourceCulture);

    public static string Ed_QuickInfoKindParameter => ResourceManager.GetString("Ed_QuickInfoKindParameter", resourceCulture);

    public static string Ed_QuickInfoKindProperty => ResourceManager.GetString("Ed_QuickInfoKindProperty", resourceCulture);

    public static string Ed_QuickInfoKindRangeVariable => ResourceManager.GetString("Ed_QuickInfoKindRangeVariable", resourceCulture);

    public static string Ed_QuickInfoKindType => ResourceManager.GetString("Ed_QuickInfoKindType", resourceCulture);

    public static string Ed_QuickInfoKindTypeParameter => ResourceManager.GetString("Ed_QuickInfoKindTypeParameter", resourceCulture);

    public static string Ed_QuickInfoReturns => ResourceManager.GetString("Ed_QuickInfoReturns", resourceCulture);

    public static string Ed_SourceIncompleteUnicode => ResourceManager.GetString("Ed_SourceIncompleteUnicode", resourceCulture);

    public static string Ed_SplitUnicodeCharacter => ResourceManager.GetString("Ed_SplitUnicodeCharacter", resourceCulture);

    public static string Scr_ClassNotFound => ResourceManager.GetString("Scr_ClassNotFound", resourceCulture);

    public static string Scr_EditorReferenceDirectivesNotSupported => ResourceManager.GetString("Scr_EditorReferenceDirectivesNotSupported", resourceCulture);

    public static string Scr_ExecutionError => ResourceManager.GetString("Scr_ExecutionError", resourceCulture);

    public static string Scr_MemberNotFound => ResourceManager.GetString("Scr_MemberNotFound", resourceCulture);

    public static string Scr_MethodNotFound => ResourceManager.GetString("Scr_MethodNotFound", resourceCulture);

    public static string Scr_ReferenceDirectivesNotSupported => ResourceManager.GetString("Scr_ReferenceDirectivesNotSupported", resourceCulture);

    public static string Scr_SenderClassRequired => ResourceManager.GetString("Scr_SenderClassRequired", resourceCulture);

    public static string Scr_SenderMethodRequired => ResourceManager.GetString("Scr_SenderMethodRequired", resourceCulture);

    public static string Scr_SourceTooLong => ResourceManager.GetString("Scr_SourceTooLong", resourceCulture);

    public static string Scr_TcpClassRequired => ResourceManager.GetString("Scr_TcpClassRequired", resourceCulture);

    public static string Scr_TcpMethodRequired => ResourceManager.GetString("Scr_TcpMethodRequired", resourceCulture);

    public static string Tmpl_TcpAttemptComment => ResourceManager.GetString("Tmpl_TcpAttemptComment", resourceCulture);

    public static string Tmpl_TcpLogQueueComment => ResourceManager.GetString("Tmpl_TcpLogQueueComment", resourceCulture);

    public static string Tmpl_TcpReceived => ResourceManager.GetString("Tmpl_TcpReceived", resourceCulture);

    public static string Tmpl_TcpSent => ResourceManager.GetString("Tmpl_TcpSent", resourceCulture);

    public static string Tmpl_TcpServerClosedWithoutData => ResourceManager.GetString("Tmpl_TcpServerClosedWithoutData", resourceCulture);

    public static string Tmpl_TcpSocketClosedBeforeResponse => ResourceManager.GetString("Tmpl_TcpSocketClosedBeforeResponse", resourceCulture);
}
