/*
 * Describes one macro: the text to watch for, the reply to send, and how the found text is
 * coloured.
 */
namespace PELRELOR.Contracts.Control;

public sealed record MacroInfo(String Name,String MonitoringText,String ToSendTextOnFound,Boolean AddNewLine,String FoundTextColor,Boolean UseDefaultColor);
