namespace PELRELOR.ViewModel.Control;

/// <summary>Shared zero-offset text coordinate implementation.</summary>
public static class PelrelorMonitorCoordinates
{
	/// <summary>Maps a zero-based offset to a one-based line and column, treating LF, CR, and CRLF as line breaks.</summary>
	public static (int line, int column) GetPosition(string text, int offset)
	{
		ArgumentNullException.ThrowIfNull(text);
		if (offset < 0 || offset > text.Length) throw new ArgumentOutOfRangeException(nameof(offset));
		var line=1; var lineStart=0;
		// A CR directly followed by LF is not a break itself, so CRLF counts once, on its LF.
		for(var index=0;index<offset;index++)
		{
			var value=text[index];
			if(value=='\n'||(value=='\r'&&(index+1==text.Length||text[index+1]!='\n')))
			{ line++; lineStart=index+1; }
		}
		// Column is one-based from the last line start; offset 0 gives (1, 1), and offset ==
		// length is allowed.
		return (line, offset-lineStart+1);
	}
}
