/*
 * Supplies the app's own texts for Actipro's shared, docking and fundamentals string tables, and
 * registers the Actipro license at most once per process. ActiproStrings pairs each Actipro
 * resource name with a static member of Strings, and Apply writes every pair into the SR class
 * that owns that name type. ActiproLicenseConfiguration keeps one lazily built diagnostic snapshot
 * that both license registration and message sanitizing read, so redaction covers the same
 * licensee and key that registration used. Reading HasConfiguredLicense is what triggers
 * registration; neither type here calls Apply or registration on its own.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using ActiproSoftware.Properties.Shared;
using DockingSR = ActiproSoftware.Properties.Docking.SR;
using DockingSRName = ActiproSoftware.Properties.Docking.SRName;
using FundamentalsSR = ActiproSoftware.Properties.Fundamentals.SR;
using FundamentalsSRName = ActiproSoftware.Properties.Fundamentals.SRName;
using static Avalonia.ActiproAppBuilderExtensions;
using static PELRELOR.Avalonia.Properties.Strings;

namespace PELRELOR.Avalonia.Services;

/// <summary>
/// Maps Actipro resource names to replacement texts, one list per Actipro string table, plus a list
/// of shared names that get no replacement.
/// </summary>
internal static class ActiproStrings
{
    /// <summary>
    /// Builds a new collection on each call, so the Strings members are read when the method runs
    /// rather than once when the type loads. Every name here must be a shared SRName, because Apply
    /// hands these pairs only to SR.
    /// </summary>
    internal static IEnumerable<(SRName Name, string Text)> SharedTexts()
    {
        return
        [
            (SRName.Copy_CopyButtonSuccess, Actipro_CopyButtonSuccess),
            (SRName.Copy_CopyButtonFailure, Actipro_CopyButtonFailure),
            (SRName.Button_Abort, Actipro_ButtonAbort),
            (SRName.Button_Cancel, Actipro_ButtonCancel),
            (SRName.Button_CloseDisplayName, Actipro_ButtonCloseDisplayName),
            (SRName.Button_Close, Actipro_ButtonClose),
            (SRName.Button_Help, Actipro_ButtonHelp),
            (SRName.Button_Ignore, Actipro_ButtonIgnore),
            (SRName.Button_No, Actipro_ButtonNo),
            (SRName.Button_OK, Actipro_ButtonOK),
            (SRName.Button_Retry, Actipro_ButtonRetry),
            (SRName.Button_Yes, Actipro_ButtonYes),
            (SRName.CaptionButton_Close, Actipro_CaptionButtonClose),
            (SRName.CaptionButton_EnterFullScreen, Actipro_CaptionButtonEnterFullScreen),
            (SRName.CaptionButton_ExitFullScreen, Actipro_CaptionButtonExitFullScreen),
            (SRName.CaptionButton_Maximize, Actipro_CaptionButtonMaximize),
            (SRName.CaptionButton_Minimize, Actipro_CaptionButtonMinimize),
            (SRName.CaptionButton_Restore, Actipro_CaptionButtonRestore),
            (SRName.DialogTitle_Error, Actipro_DialogTitleError),
            (SRName.DialogTitle_Information, Actipro_DialogTitleInformation),
            (SRName.DialogTitle_Question, Actipro_DialogTitleQuestion),
            (SRName.DialogTitle_Warning, Actipro_DialogTitleWarning),
            (SRName.MenuItem_Copy, Actipro_MenuItemCopy),
            (SRName.MenuItem_Cut, Actipro_MenuItemCut),
            (SRName.MenuItem_Paste, Actipro_MenuItemPaste),
            (SRName.ScrollBar_ScrollDown, Actipro_ScrollBarScrollDown),
            (SRName.ScrollBar_ScrollHere, Actipro_ScrollBarScrollHere),
            (SRName.ScrollBar_ScrollLeft, Actipro_ScrollBarScrollLeft),
            (SRName.ScrollBar_ScrollPageDown, Actipro_ScrollBarScrollPageDown),
            (SRName.ScrollBar_ScrollPageLeft, Actipro_ScrollBarScrollPageLeft),
            (SRName.ScrollBar_ScrollPageRight, Actipro_ScrollBarScrollPageRight),
            (SRName.ScrollBar_ScrollPageUp, Actipro_ScrollBarScrollPageUp),
            (SRName.ScrollBar_ScrollRight, Actipro_ScrollBarScrollRight),
            (SRName.ScrollBar_ScrollToBottom, Actipro_ScrollBarScrollToBottom),
            (SRName.ScrollBar_ScrollToLeftEdge, Actipro_ScrollBarScrollToLeftEdge),
            (SRName.ScrollBar_ScrollToRightEdge, Actipro_ScrollBarScrollToRightEdge),
            (SRName.ScrollBar_ScrollToTop, Actipro_ScrollBarScrollToTop),
            (SRName.ScrollBar_ScrollUp, Actipro_ScrollBarScrollUp),
            (SRName.TextBox_ButtonHidePassword, Actipro_TextBoxButtonHidePassword),
            (SRName.TextBox_ButtonShowPassword, Actipro_TextBoxButtonShowPassword)
        ];
    }

    /// <summary>
    /// Names pair with DockingSRName and reach only DockingSR in Apply; a docking name cannot be
    /// moved into SharedTexts because the two name types differ.
    /// </summary>
    internal static IEnumerable<(DockingSRName Name, string Text)> DockingTexts()
    {
        return
        [
            (DockingSRName.AdvancedTabControl_ScrollBackwardButton, Actipro_AdvancedTabControlScrollBackwardButton),
            (DockingSRName.AdvancedTabControl_ScrollForwardButton, Actipro_AdvancedTabControlScrollForwardButton),
            (DockingSRName.AdvancedTabItem_CloseButton, Actipro_AdvancedTabItemCloseButton),
            (DockingSRName.AdvancedTabItem_KeepOpenButton, Actipro_AdvancedTabItemKeepOpenButton),
            (DockingSRName.AdvancedTabItem_ToggleLayoutKindButton, Actipro_AdvancedTabItemToggleLayoutKindButton),
            (DockingSRName.Command_ActivateNextDocument, Actipro_CommandActivateNextDocument),
            (DockingSRName.Command_ActivatePreviousDocument, Actipro_CommandActivatePreviousDocument),
            (DockingSRName.Command_ActivatePrimaryDocument, Actipro_CommandActivatePrimaryDocument),
            (DockingSRName.Command_CloseAllDocuments, Actipro_CommandCloseAllDocuments),
            (DockingSRName.Command_CloseAllInContainer, Actipro_CommandCloseAllInContainer),
            (DockingSRName.Command_CloseOthers, Actipro_CommandCloseOthers),
            (DockingSRName.Command_ClosePrimaryDocument, Actipro_CommandClosePrimaryDocument),
            (DockingSRName.Command_CloseWindow, Actipro_CommandCloseWindow),
            (DockingSRName.Command_FloatAllInContainer, Actipro_CommandFloatAllInContainer),
            (DockingSRName.Command_KeepTabOpen, Actipro_CommandKeepTabOpen),
            (DockingSRName.Command_MakeDockedWindow, Actipro_CommandMakeDockedWindow),
            (DockingSRName.Command_MakeDocumentWindow, Actipro_CommandMakeDocumentWindow),
            (DockingSRName.Command_MakeFloatingWindow, Actipro_CommandMakeFloatingWindow),
            (DockingSRName.Command_MoveToNewHorizontalContainer, Actipro_CommandMoveToNewHorizontalContainer),
            (DockingSRName.Command_MoveToNewVerticalContainer, Actipro_CommandMoveToNewVerticalContainer),
            (DockingSRName.Command_MoveToNextContainer, Actipro_CommandMoveToNextContainer),
            (DockingSRName.Command_MoveToPreviousContainer, Actipro_CommandMoveToPreviousContainer),
            (DockingSRName.Command_MoveToPrimaryMdiHost, Actipro_CommandMoveToPrimaryMdiHost),
            (DockingSRName.Command_PinTab, Actipro_CommandPinTab),
            (DockingSRName.Command_ToggleWindowAutoHideState, Actipro_CommandToggleWindowAutoHideState),
            (DockingSRName.StandardSwitcher_Documents, Actipro_StandardSwitcherDocuments),
            (DockingSRName.StandardSwitcher_ToolWindows, Actipro_StandardSwitcherToolWindows),
            (DockingSRName.ToolWindowContainer_CloseButton, Actipro_ToolWindowContainerCloseButton),
            (DockingSRName.ToolWindowContainer_MaximizeButton, Actipro_ToolWindowContainerMaximizeButton),
            (DockingSRName.ToolWindowContainer_MinimizeButton, Actipro_ToolWindowContainerMinimizeButton),
            (DockingSRName.ToolWindowContainer_OptionsButton, Actipro_ToolWindowContainerOptionsButton),
            (DockingSRName.ToolWindowContainer_RestoreButton, Actipro_ToolWindowContainerRestoreButton),
            (DockingSRName.ToolWindowContainer_ToggleAutoHideButton, Actipro_ToolWindowContainerToggleAutoHideButton)
        ];
    }

    /// <summary>
    /// Only the four exception prompt texts of the fundamentals table are replaced.
    /// </summary>
    internal static IEnumerable<(FundamentalsSRName Name, string Text)> FundamentalsTexts()
    {
        return
        [
            (FundamentalsSRName.ExceptionPrompt_CopyButton, Actipro_ExceptionPromptCopyButton),
            (FundamentalsSRName.ExceptionPrompt_DetailsLabel, Actipro_ExceptionPromptDetailsLabel),
            (FundamentalsSRName.ExceptionPrompt_ToggleDetailsCollapsed, Actipro_ExceptionPromptToggleDetailsCollapsed),
            (FundamentalsSRName.ExceptionPrompt_ToggleDetailsExpanded, Actipro_ExceptionPromptToggleDetailsExpanded)
        ];
    }

    /// <summary>
    /// Writes each pair into its own table in list order: shared, then docking, then fundamentals.
    /// Names not in these lists are never passed to SetCustomString, and UnusedShared is not read
    /// here.
    /// </summary>
    internal static void Apply()
    {
        foreach (var (name, text) in SharedTexts())
            SR.SetCustomString(name, text);

        foreach (var (name, text) in DockingTexts())
            DockingSR.SetCustomString(name, text);

        foreach (var (name, text) in FundamentalsTexts())
            FundamentalsSR.SetCustomString(name, text);
    }

    /// <summary>
    /// Shared names that SharedTexts leaves out; as shown, none of them appears in that list, so
    /// the two lists are disjoint and these names get no custom text from Apply. Moving a name into
    /// SharedTexts means taking it out of this array to keep them disjoint.
    /// </summary>
    internal static readonly SRName[] UnusedShared =
    [
        SRName.Exception_GenericError,
        SRName.DropDownButton_HelpText,
        SRName.DropDownColumnChooserButton_HelpText,
        SRName.DropDownList_HelpText,
        SRName.MaskedTextBox_HelpText,
        SRName.MenuCheckableItem_Off,
        SRName.MenuCheckableItem_On,
        SRName.MenuCheckableItem_Toggle,
        SRName.MenuCheckableItem_Uncheck,
        SRName.NumericUpDown_ButtonDown,
        SRName.NumericUpDown_ButtonUp,
        SRName.ScrollBar_ScrollLeftHere,
        SRName.TabStrip_Close,
        SRName.TabStrip_NewTab,
        SRName.TabStrip_PinTab,
        SRName.TabStrip_UnpinTab,
        SRName.TextBlock_HelpText,
        SRName.TextBox_Grammar_HelpText,
        SRName.TextBox_HelpText,
        SRName.TextBox_Numeric_HelpText,
        SRName.TrackableTabStrip_Close,
        SRName.TrackableTabStrip_NewTab,
        SRName.TrackableTabStrip_PinTab,
        SRName.TrackableTabStrip_UnpinTab
    ];
}

/// <summary>
/// Reports whether an Actipro license was registered and lets callers scrub license values from
/// diagnostic text; all of its state lives in two Lazy fields built on first access.
/// </summary>
public static class ActiproLicenseConfiguration
{
    /// <summary>
    /// Built on first use by either HasConfiguredLicense or SanitizeDiagnostic: the environment
    /// variables are read then, with the embedded license as fallback, and later environment
    /// changes are not seen. The default Lazy mode runs the factory at most once even with
    /// concurrent callers.
    /// </summary>
    private static readonly Lazy<ActiproLicenseDiagnosticSnapshot> DiagnosticSnapshot =
        new(() => ActiproLicenseDiagnosticSnapshot.Capture(
            Environment.GetEnvironmentVariable,
            EmbeddedActiproLicense.Read));
    /// <summary>
    /// With this constructor Lazy caches an exception thrown by Register, so after one failed
    /// registration every later read of HasConfiguredLicense rethrows that exception instead of
    /// retrying.
    /// </summary>
    private static readonly Lazy<bool> Registration = new(Register);

    /// <summary>
    /// The first read registers the license. It yields false when neither licensee nor key is set
    /// and true after a successful registration; it throws InvalidOperationException when only one
    /// of the two is set or the registration call fails.
    /// </summary>
    public static bool HasConfiguredLicense => Registration.Value;

    /// <summary>
    /// Builds the snapshot if needed but never triggers registration, so text can be sanitized
    /// before or without HasConfiguredLicense. A null argument throws ArgumentNullException from
    /// Redact; with no captured values the text comes back unchanged.
    /// </summary>
    public static string SanitizeDiagnostic(string diagnostic) =>
        DiagnosticSnapshot.Value.Redact(diagnostic);

    private static bool Register()
    {
        // The callback runs only when the snapshot holds both values; it configures a new
        // AppBuilder for App and registers through ActiproAppBuilderExtensions, and any exception
        // it throws is rewrapped by the snapshot with license values redacted.
        return DiagnosticSnapshot.Value.Register((licensee, licenseKey) =>
            RegisterActiproLicense(AppBuilder.Configure<App>(), licensee, licenseKey));
    }
}
