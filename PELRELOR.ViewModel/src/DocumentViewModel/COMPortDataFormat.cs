/*
 * Holds one piece of serial-port text with the time it was written and the direction it flowed,
 * and renders it as a display line. The two-argument constructor stamps the current time and sets
 * sender and receiver from the flow state. The one-argument constructor marks the entry as bare
 * data, so Display returns only Data and ignores the time and flow flags.
 */
namespace PELRELOR.ViewModel.DocumentViewModel;

using System.Diagnostics;

[DebuggerDisplay("{GetDebuggerDisplay(),nq}")]
public class COMPortDataFormat
{
    public COMPortDataFormat(string data, FlowState state)
    {
        State = state;

        if (state == FlowState.SenderIsPC) { Sender = "PC"; Receiver = "ComPort"; }
        else { Sender = "ComPort"; Receiver = "PC"; }

        WriteTime = DateTime.Now;
        Data = data;
    }

    /// <summary>
    /// State stays None and WriteTime keeps its default here, since Display never reads them for
    /// bare data.
    /// </summary>
    public COMPortDataFormat(string data)
    {
        OnlyData = true;
        Data = data;
    }

    public DateTime WriteTime { get; private set; }

    public enum FlowState { None, SenderIsComPort, SenderIsPC }
    public FlowState State { get; private set; }

    public bool OnlyData { get; private set; }

    public string FlowData
    {
        get
        {
            var flowData = string.Empty;
            // None gives an empty prefix; SenderIsPC, for example, gives "[PC -> ComPort] ".
            if (State is not FlowState.None) flowData += $"[{Sender} -> {Receiver}] ";
            return flowData;
        }
    }

    public string Sender { get; private set; } = string.Empty;
    public string Receiver { get; private set; } = string.Empty;
    public string Data { get; internal set; } = string.Empty;

    public string Display(bool bDisplayTime, bool bDisplayFlow)
    {
        if (OnlyData) return Data;

        var output = string.Empty;
        if (bDisplayTime) output += $"[{WriteTime:yyyy-MM-dd HH:mm:ss.fff}] ";
        if (bDisplayFlow) output += FlowData;
        output += Data;

        return output;
    }

    private string GetDebuggerDisplay()
        => Display(true, true);
}
