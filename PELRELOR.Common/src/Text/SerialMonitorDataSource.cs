namespace PELRELOR.Common.Text;

/// <summary>Input source recorded for one Serial Monitor line.</summary>
public enum SerialMonitorDataSource
{
    /// <summary>Data received from the connected device.</summary>
    Received,
    /// <summary>Data transmitted by the application.</summary>
    Sent,
    /// <summary>Data transmitted by a macro.</summary>
    Macro,
    /// <summary>Data from another source.</summary>
    Other,
    /// <summary>Data combined from several sources.</summary>
    Mixed
}
