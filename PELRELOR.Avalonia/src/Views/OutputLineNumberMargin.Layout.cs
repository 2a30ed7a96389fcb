using System.Globalization;

namespace PELRELOR.Avalonia.Views;

internal sealed partial class OutputLineNumberMargin
{
    /// <summary>
    /// Rebuilds the cached geometry from the presenter's text layout when it was cleared or the
    /// presenter made a new one: the top of every text line, the text lines that begin a logical
    /// line (wrapped rows get no number), and the width the largest number needs.
    /// </summary>
    private void RefreshLayout()
    {
        var layout = _presenter?.TextLayout;
        if (_layout is not null && ReferenceEquals(_layout, layout))
            return;
        _layout = layout;
        if (layout is null)
        {
            _lineTops = Array.Empty<double>();
            _logicalLineIndexes = Array.Empty<int>();
            return;
        }
        var text = _editor.Text ?? string.Empty;
        var tops = new double[layout.TextLines.Count];
        var logical = new List<int>();
        double top = 0;
        for (var index = 0; index < tops.Length; index++)
        {
            var line = layout.TextLines[index];
            tops[index] = top;
            top += line.Height;
            // A text line begins a logical line when it is the first or follows a line break.
            var start = line.FirstTextSourceIndex;
            if (index == 0 || start > 0 && start <= text.Length && text[start - 1] is '\n' or '\r')
                logical.Add(index);
        }
        _lineTops = tops;
        _logicalLineIndexes = logical.ToArray();
        var width = Math.Max(_minimumWidth,
            Number(logical.Count.ToString(CultureInfo.InvariantCulture)).Width + _numberPadding.Left + _numberPadding.Right);
        if (width != _desiredWidth)
        {
            _desiredWidth = width;
            InvalidateMeasure();
        }
    }
}
