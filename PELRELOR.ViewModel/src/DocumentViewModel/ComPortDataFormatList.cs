/*
 * Keeps serial text as a list of COMPortDataFormat entries and turns them into display text.
 * ReadingPoint marks how far the text has been read. GetComPortFromAt joins entries from a given
 * index and moves ReadingPoint to Count. AddByOnlyLine lowers ReadingPoint when it grows an
 * earlier entry, so that entry again falls at or after it.
 */
namespace PELRELOR.ViewModel.DocumentViewModel;

using System.Text;
using PELRELOR.Contracts.Services;

public class ComPortDataFormatList : List<COMPortDataFormat>
{
    public int ReadingPoint { get; private set; }

    public bool DisplayTime { get; set; }
    public bool DisplayFlow { get; set; }

    public string GetComPortAllData(bool displayTime)
    {
        return GetComPortFromAt(0);
    }

    public string GetComPortFromAt(int at)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = at; i < this.Count; i++)
        {
            COMPortDataFormat data = this[i];

            sb.Append(data.Display(this.DisplayTime, this.DisplayFlow));
        }

        ReadingPoint = this.Count;

        return sb.ToString();
    }

    public void AddByOnlyLine(string curData)
    {
        foreach (string lineData in Helper.SplitByNewLine(curData))
        {
            if (Count == 0) { Add(new COMPortDataFormat(lineData, COMPortDataFormat.FlowState.SenderIsComPort)); continue; }

            // Once the last entry holds a '\n', its line is closed and the piece starts a new
            // entry. Otherwise the piece is joined to it: last entry "ab" plus piece "c" gives
            // "abc".
            if (this.Last().Data.Contains('\n')) { Add(new COMPortDataFormat(lineData, COMPortDataFormat.FlowState.SenderIsComPort)); }
            else { this.Last().Data += lineData; ReadingPoint = Math.Min(ReadingPoint, Count - 1); } // 이미 한줄이 입력되어 있으면 현재 받은 데이터를 추가합니다.
        }
    }

    public void AddByClassic(string curData)
    {
        foreach (string lineData in Helper.SplitByNewLine(curData))
        {
            if (Count == 0) { Add(new COMPortDataFormat(lineData, COMPortDataFormat.FlowState.SenderIsComPort)); continue; }

            // Unlike AddByOnlyLine, a piece after an open line becomes its own data-only entry,
            // shown without time or flow prefix.
            if (this.Last().Data.Contains('\n')) { Add(new COMPortDataFormat(lineData, COMPortDataFormat.FlowState.SenderIsComPort)); }
            else { Add(new COMPortDataFormat(lineData)); }
        }
    }

    public void Add(string curData)
    {
        Add(new COMPortDataFormat(curData, COMPortDataFormat.FlowState.SenderIsComPort));
    }
}
