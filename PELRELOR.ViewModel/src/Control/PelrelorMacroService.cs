/*
 * Runs macro listing and editing against a MacroDlgVM, one operation at a time under the
 * _operations semaphore. Each call first waits for the dialog's storage to load and settle. Edits
 * then work on a draft from CreateDraft, are checked against the snapshot limits, and are saved
 * with SaveDraftAsync. Any failure other than the caller's own cancellation comes back as an
 * "error" MacroActionResult that carries the current list, rather than being thrown.
 */
using System.Drawing;
using System.Globalization;
using PELRELOR.Contracts.Control;
using PELRELOR.ViewModel.DialogViewModel;

namespace PELRELOR.ViewModel.Control;

public sealed class PelrelorMacroService
{
	private readonly MacroDlgVM _macros;
	/// <summary>
	/// Held for the whole of a call, including the storage waits and the save, so two service calls
	/// cannot interleave their load, edit and save steps.
	/// </summary>
	private readonly SemaphoreSlim _operations = new(1, 1);
	public PelrelorMacroService(MacroDlgVM macros) { _macros = macros; }
	public async Task<IReadOnlyList<MacroInfo>> ListAsync(CancellationToken cancellationToken = default)
	{ await _operations.WaitAsync(cancellationToken); try { await JoinStorageAsync(cancellationToken); return Snapshot(_macros.MacroList); } finally { _operations.Release(); } }
	/// <summary>
	/// A blank name is replaced by MacroDlgVM.NewMacroName(), and names must be unique ignoring
	/// case. A colour string turns the default colour off, but useDefaultColor is applied
	/// afterwards and wins. For example, "#FF8000" with useDefaultColor true stores that colour and
	/// keeps the default flag set.
	/// </summary>
	public Task<MacroActionResult> AddAsync(string monitoringText,string toSendTextOnFound,bool addNewLine=true,string? name=null,string? foundTextColor=null,bool? useDefaultColor=null,CancellationToken cancellationToken=default)
		=> ChangeAsync(async (draft,token)=>
		{
			ValidateField(monitoringText,false); ValidateField(toSendTextOnFound,true);
			var actualName=string.IsNullOrWhiteSpace(name)?MacroDlgVM.NewMacroName():name!; ValidateField(actualName,false);
			if(draft.MacroList.Any(item=>SameName(item.Name,actualName))) throw new ArgumentException("A macro with that name already exists.");
			var macro=new MacroItem{Name=actualName,MonitoringText=monitoringText,ToSendTextOnFound=toSendTextOnFound,AddNewLine=addNewLine};
			if(foundTextColor!=null){macro.FoundTextForeground=ParseColor(foundTextColor);macro.UseDefaultMonitoringFG=false;}
			if(useDefaultColor is bool dflt){macro.UseDefaultMonitoringFG=dflt;}
			draft.MacroList.Add(macro);
			await CommitAsync(draft,token);
			return Result("ok","Added macro '"+actualName+"'.");
		},cancellationToken);
	/// <summary>
	/// Only a single match is removed. Zero or several matches return not_found or ambiguous
	/// without saving anything.
	/// </summary>
	public Task<MacroActionResult> RemoveAsync(string? monitoringText=null,string? toSendTextOnFound=null,string? name=null,CancellationToken cancellationToken=default)
		=> ChangeAsync(async (draft,token)=>{var matches=Match(draft,monitoringText,toSendTextOnFound,name);if(matches.Count!=1)return MatchResult(matches);var target=matches[0];draft.MacroList.Remove(target);if(ReferenceEquals(draft.SelectedMacro,target))draft.SelectedMacro=null;await CommitAsync(draft,token);return Result("ok","Removed macro '"+target.Name+"'.");},cancellationToken);
	/// <summary>
	/// Picks the target as RemoveAsync does and applies only the non-null new values. The rename
	/// check skips the target itself, so "Ping" can become "PING".
	/// </summary>
	public Task<MacroActionResult> UpdateAsync(string? monitoringText=null,string? toSendTextOnFound=null,string? name=null,string? newName=null,string? newMonitoringText=null,string? newToSendTextOnFound=null,bool? newAddNewLine=null,string? newFoundTextColor=null,bool? newUseDefaultColor=null,CancellationToken cancellationToken=default)
		=> ChangeAsync(async(draft,token)=>
		{
			if(newName is null&&newMonitoringText is null&&newToSendTextOnFound is null&&newAddNewLine is null&&newFoundTextColor is null&&newUseDefaultColor is null) throw new ArgumentException("No new fields supplied.");
			var matches=Match(draft,monitoringText,toSendTextOnFound,name);if(matches.Count!=1)return MatchResult(matches);var target=matches[0];
			if(newName!=null)
			{
				ValidateField(newName,false);
				if(draft.MacroList.Any(item=>!ReferenceEquals(item,target)&&SameName(item.Name,newName)))
					throw new ArgumentException("A macro with that name already exists.");
				target.Name=newName;
			}
			if(newMonitoringText!=null){ValidateField(newMonitoringText,false);target.MonitoringText=newMonitoringText;}
			if(newToSendTextOnFound!=null){ValidateField(newToSendTextOnFound,true);target.ToSendTextOnFound=newToSendTextOnFound;}
			if(newAddNewLine is bool enabled){target.AddNewLine=enabled;}
			if(newFoundTextColor!=null){target.FoundTextForeground=ParseColor(newFoundTextColor);target.UseDefaultMonitoringFG=false;}
			if(newUseDefaultColor is bool useDefault){target.UseDefaultMonitoringFG=useDefault;}
			await CommitAsync(draft,token);return Result("ok","Updated macro '"+target.Name+"'.");
		},cancellationToken);
	/// <summary>
	/// The wait sits outside the try, so a cancelled wait does not release a slot it never took. If
	/// the live list already breaks the snapshot limits, the call fails before any draft is made.
	/// An OperationCanceledException is rethrown only when this call's token asked for it.
	/// </summary>
	private async Task<MacroActionResult> ChangeAsync(Func<MacroSettingsDraft,CancellationToken,Task<MacroActionResult>> change,CancellationToken cancellationToken)
	{ await _operations.WaitAsync(cancellationToken); try { await JoinStorageAsync(cancellationToken); Snapshot(_macros.MacroList); return await change(_macros.CreateDraft(),cancellationToken); }
	catch(OperationCanceledException) when(cancellationToken.IsCancellationRequested){throw;}
	catch(Exception exception){IReadOnlyList<MacroInfo> after;try{after=Snapshot(_macros.MacroList);}catch(Exception){after=Array.Empty<MacroInfo>();}return new MacroActionResult("error",exception.Message,after);}
	finally { _operations.Release(); } }
	/// <summary>
	/// An exception from WaitForPendingOperationsAsync is ignored, so only a load failure stops the
	/// call. Cancellation is checked after both waits.
	/// </summary>
	private async Task JoinStorageAsync(CancellationToken cancellationToken)
	{ if(_macros is null) throw new InvalidOperationException("Macro storage is unavailable."); await _macros.EnsureLoadedAsync(); try{await _macros.WaitForPendingOperationsAsync();}catch(Exception){} cancellationToken.ThrowIfCancellationRequested(); }
	/// <summary>
	/// Validating the draft first means a draft over 512 macros or 200,000 characters throws before
	/// anything is saved.
	/// </summary>
	private async Task CommitAsync(MacroSettingsDraft draft,CancellationToken cancellationToken)
	{
		Snapshot(draft.MacroList);
		cancellationToken.ThrowIfCancellationRequested();
		await _macros.SaveDraftAsync(draft,cancellationToken);
	}
	/// <summary>
	/// Reports the live list after the save, not the draft.
	/// </summary>
	private MacroActionResult Result(string status,string message)=>new(status,message,Snapshot(_macros.MacroList));
	/// <summary>
	/// An ambiguous result lists only the matched macros, so the caller can choose an exact name.
	/// </summary>
	private MacroActionResult MatchResult(List<MacroItem> matches)=>matches.Count==0?Result("not_found","No macro matched."):new("ambiguous","Multiple macros matched; select an exact name.",Snapshot(matches));
	/// <summary>
	/// Empty criteria count as absent, and at least one must be given. The text criteria match as
	/// case-insensitive substrings, so "ok" hits both "OK&gt;" and "Look". The name must match
	/// whole, ignoring case.
	/// </summary>
	private static List<MacroItem> Match(MacroSettingsDraft draft,string? monitored,string? sent,string? name)
	{ if(string.IsNullOrEmpty(monitored)&&string.IsNullOrEmpty(sent)&&string.IsNullOrEmpty(name))throw new ArgumentException("Supply at least one macro selection criterion."); foreach(var value in new[]{monitored,sent,name}) if(value!=null)ValidateField(value,true);
		return draft.MacroList.Where(item=>(string.IsNullOrEmpty(monitored)||item.MonitoringText.Contains(monitored,StringComparison.OrdinalIgnoreCase))&&(string.IsNullOrEmpty(sent)||item.ToSendTextOnFound.Contains(sent,StringComparison.OrdinalIgnoreCase))&&(string.IsNullOrEmpty(name)||SameName(item.Name,name))).ToList(); }
	private static bool SameName(string? left,string right)=>string.Equals(left,right,StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// The character total is a long, so the sum cannot overflow before it is compared with
	/// 200,000. Alpha is dropped from the colour.
	/// </summary>
	private static IReadOnlyList<MacroInfo> Snapshot(IEnumerable<MacroItem> source)
	{ var list=new List<MacroInfo>();long total=0;foreach(var item in source){if(list.Count==512)throw new InvalidOperationException("Macro snapshot limit exceeded.");if(item.Name is null||item.MonitoringText is null||item.ToSendTextOnFound is null)throw new InvalidOperationException("Macro snapshot contains a null field.");total+=(long)item.Name.Length+item.MonitoringText.Length+item.ToSendTextOnFound.Length;if(total>200_000)throw new InvalidOperationException("Macro snapshot character limit exceeded.");var c=item.FoundTextForeground;list.Add(new MacroInfo(item.Name,item.MonitoringText,item.ToSendTextOnFound,item.AddNewLine,$"#{c.R:X2}{c.G:X2}{c.B:X2}",item.UseDefaultMonitoringFG));}return list; }
	private static void ValidateField(string text,bool allowEmpty){ if(text is null||(!allowEmpty&&string.IsNullOrWhiteSpace(text))||text.Length>4096)throw new ArgumentException($"Macro fields must contain at most 4096 characters{(allowEmpty?".":" and must not be blank.")}"); }
	/// <summary>
	/// "#1A2B3C" parses to 0x1A2B3C, which splits into R 0x1A, G 0x2B and B 0x3C, with alpha 255.
	/// </summary>
	private static Color ParseColor(string value)
	{
		var text=value.Trim().TrimStart('#');
		if(text.Length!=6||!uint.TryParse(text,NumberStyles.HexNumber,CultureInfo.InvariantCulture,out var argb))throw new ArgumentException("Color must be #RRGGBB.");
		return Color.FromArgb((int)(argb>>16&0xFF),(int)(argb>>8&0xFF),(int)(argb&0xFF));
	}
}
