namespace PELRELOR.Avalonia.Views;

/// <summary>
/// The raw bytes kept for one monitor line, whether the line is still open, and the label of
/// where they came from (received, sent, ...).
/// </summary>
public sealed record MonitorRawLine(byte[] Bytes, bool IsPartial, string Label);
