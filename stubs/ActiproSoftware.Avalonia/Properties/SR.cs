// Stand-in for ActiproSoftware's Avalonia controls: the caption tables the controls read their
// texts from, written from PELRELOR's calls (Services/ActiproStrings), not the vendor's code.
using System.Collections.Concurrent;

namespace ActiproSoftware.Properties.Shared
{
    /// <summary>Names of the shared captions (dialog buttons, caption buttons, dialog titles ...).</summary>
    public enum SRName
    {
        Copy_CopyButtonSuccess, Copy_CopyButtonFailure,
        Button_Abort, Button_Cancel, Button_CloseDisplayName, Button_Close, Button_Help, Button_Ignore,
        Button_No, Button_OK, Button_Retry, Button_Yes,
        CaptionButton_Close, CaptionButton_EnterFullScreen, CaptionButton_ExitFullScreen,
        CaptionButton_Maximize, CaptionButton_Minimize, CaptionButton_Restore,
        DialogTitle_Error, DialogTitle_Information, DialogTitle_Question, DialogTitle_Warning,
        MenuItem_Copy, MenuItem_Cut, MenuItem_Paste,
        ScrollBar_ScrollDown, ScrollBar_ScrollHere, ScrollBar_ScrollLeft, ScrollBar_ScrollPageDown,
        ScrollBar_ScrollPageLeft, ScrollBar_ScrollPageRight, ScrollBar_ScrollPageUp, ScrollBar_ScrollRight,
        ScrollBar_ScrollToBottom, ScrollBar_ScrollToLeftEdge, ScrollBar_ScrollToRightEdge,
        ScrollBar_ScrollToTop, ScrollBar_ScrollUp, ScrollBar_ScrollLeftHere,
        TextBox_ButtonHidePassword, TextBox_ButtonShowPassword,
        Exception_GenericError, DropDownButton_HelpText, DropDownColumnChooserButton_HelpText,
        DropDownList_HelpText, MaskedTextBox_HelpText, MenuCheckableItem_Off, MenuCheckableItem_On,
        MenuCheckableItem_Toggle, MenuCheckableItem_Uncheck, NumericUpDown_ButtonDown, NumericUpDown_ButtonUp,
        TabStrip_Close, TabStrip_NewTab, TabStrip_PinTab, TabStrip_UnpinTab, TextBlock_HelpText,
        TextBox_Grammar_HelpText, TextBox_HelpText, TextBox_Numeric_HelpText, TrackableTabStrip_Close,
        TrackableTabStrip_NewTab, TrackableTabStrip_PinTab, TrackableTabStrip_UnpinTab,
    }

    /// <summary>The shared caption table: a custom text wins over the built-in one.</summary>
    public static class SR
    {
        private static readonly ConcurrentDictionary<SRName, string> Custom = new();

        /// <summary>Replaces the text of one caption.</summary>
        public static void SetCustomString(SRName name, string text) => Custom[name] = text;

        /// <summary>The caption text: the custom one, else the built-in one, else the name.</summary>
        public static string GetString(SRName name) =>
            Custom.TryGetValue(name, out var text) ? text : name switch
            {
                SRName.Button_OK => "OK",
                SRName.Button_Cancel => "Cancel",
                SRName.Button_Yes => "Yes",
                SRName.Button_No => "No",
                SRName.DialogTitle_Error => "Error",
                SRName.DialogTitle_Information => "Information",
                SRName.DialogTitle_Question => "Question",
                SRName.DialogTitle_Warning => "Warning",
                SRName.CaptionButton_EnterFullScreen => "Enter Full Screen",
                SRName.CaptionButton_ExitFullScreen => "Exit Full Screen",
                _ => name.ToString(),
            };
    }
}

namespace ActiproSoftware.Properties.Docking
{
    /// <summary>Names of the docking captions (tabs, commands, switcher, container buttons).</summary>
    public enum SRName
    {
        AdvancedTabControl_ScrollBackwardButton, AdvancedTabControl_ScrollForwardButton,
        AdvancedTabItem_CloseButton, AdvancedTabItem_KeepOpenButton, AdvancedTabItem_ToggleLayoutKindButton,
        Command_ActivateNextDocument, Command_ActivatePreviousDocument, Command_ActivatePrimaryDocument,
        Command_CloseAllDocuments, Command_CloseAllInContainer, Command_CloseOthers, Command_ClosePrimaryDocument,
        Command_CloseWindow, Command_FloatAllInContainer, Command_KeepTabOpen, Command_MakeDockedWindow,
        Command_MakeDocumentWindow, Command_MakeFloatingWindow, Command_MoveToNewHorizontalContainer,
        Command_MoveToNewVerticalContainer, Command_MoveToNextContainer, Command_MoveToPreviousContainer,
        Command_MoveToPrimaryMdiHost, Command_PinTab, Command_ToggleWindowAutoHideState,
        StandardSwitcher_Documents, StandardSwitcher_ToolWindows,
        ToolWindowContainer_CloseButton, ToolWindowContainer_MaximizeButton, ToolWindowContainer_MinimizeButton,
        ToolWindowContainer_OptionsButton, ToolWindowContainer_RestoreButton, ToolWindowContainer_ToggleAutoHideButton,
    }

    /// <summary>The docking caption table: a custom text wins over the built-in one.</summary>
    public static class SR
    {
        private static readonly ConcurrentDictionary<SRName, string> Custom = new();

        /// <summary>Replaces the text of one caption.</summary>
        public static void SetCustomString(SRName name, string text) => Custom[name] = text;

        /// <summary>The caption text: the custom one, else the built-in one, else the name.</summary>
        public static string GetString(SRName name) =>
            Custom.TryGetValue(name, out var text) ? text : name switch
            {
                SRName.AdvancedTabItem_CloseButton or SRName.ToolWindowContainer_CloseButton => "Close",
                SRName.ToolWindowContainer_ToggleAutoHideButton => "Auto Hide",
                SRName.StandardSwitcher_Documents => "Documents",
                SRName.StandardSwitcher_ToolWindows => "Tool Windows",
                _ => name.ToString(),
            };
    }
}

namespace ActiproSoftware.Properties.Fundamentals
{
    /// <summary>Names of the exception prompt captions.</summary>
    public enum SRName
    {
        ExceptionPrompt_CopyButton, ExceptionPrompt_DetailsLabel,
        ExceptionPrompt_ToggleDetailsCollapsed, ExceptionPrompt_ToggleDetailsExpanded,
    }

    /// <summary>
    /// The exception prompt caption table. The stand-in has no exception prompt, so the texts are
    /// only kept.
    /// </summary>
    public static class SR
    {
        private static readonly ConcurrentDictionary<SRName, string> Custom = new();

        /// <summary>Replaces the text of one caption.</summary>
        public static void SetCustomString(SRName name, string text) => Custom[name] = text;
    }
}
