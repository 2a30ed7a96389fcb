/*
 * Lays out a title bar row (fixed left part, left part, header, right part, fixed right part)
 * across a given width. Parts that fit keep their natural widths; otherwise Shares splits the free
 * room between left and right, shrinking both so the header keeps about 70, and the right part is
 * hidden when it exceeds its share. The header is then centred on the whole width if it fits
 * between its neighbours.
 */
namespace PELRELOR.Avalonia.Views;

internal static class WpfTitleBarRules
{
    internal const double HeaderMinWidth = 70;
    internal const double LeftShare = .75;
    internal const double RightShare = .01;
    internal const double HeaderMargin = 8;

    internal static Layout Compute(double width, Parts parts)
    {
        var fixedLeft = parts.FixedLeft;
        var rightStart = width - parts.FixedRight;
        var marginLeft = MarginLeft(parts.Left, parts.IconShown);
        var marginRight = HeaderMargin;
        // Margins count toward the total: FixedLeft 100, Left 200, margins 8+8, Header 300, Right
        // 100 and FixedRight 100 sum to 816, so width 1000 does not overflow.
        var overflows = parts.FixedLeft + parts.Left + marginLeft + parts.Header + marginRight + parts.Right + parts.FixedRight > width;
        double left;
        double right;
        double header;
        bool rightShown = true;
        if (!overflows)
        {
            left = parts.Left;
            right = parts.Right;
            header = parts.Header;
        }
        else
        {
            var room = Math.Max(0, width - parts.FixedLeft - parts.FixedRight);
            var share = Shares(room, ref marginLeft, ref marginRight);
            left = Math.Min(share.Left, parts.Left);
            // A left part squeezed to nothing may lose its margin when the icon is shown, so the
            // shares are recomputed with that space freed.
            if (parts.Left > 0 && left == 0)
            {
                marginLeft = MarginLeft(0, parts.IconShown);
                marginRight = HeaderMargin;
                share = Shares(room, ref marginLeft, ref marginRight);
            }
            rightShown = parts.Right <= share.Right;
            right = rightShown ? parts.Right : 0;
            header = Math.Min(parts.Header, Math.Max(0, room - left - marginLeft - marginRight - right));
            // A second pass bounds left and right again against the rounded inner span, using
            // margins that match the new left width.
            room = Math.Max(0, AwayFromZero(rightStart - fixedLeft));
            marginLeft = MarginLeft(left, parts.IconShown);
            marginRight = HeaderMargin;
            share = Shares(room, ref marginLeft, ref marginRight);
            left = Math.Min(share.Left, left);
            right = Math.Min(share.Right, right);
        }
        var headerX = fixedLeft + left + marginLeft;
        var rightEnd = rightStart - right - marginRight;
        // In the example above, ideal is 500 - 150 = 350, which lies between headerX 308 and
        // rightEnd 792, so the header is centred on the full width.
        var ideal = Math.Round(width / 2 - header / 2, MidpointRounding.ToEven);
        var centred = ideal >= headerX && ideal + header <= rightEnd;
        if (centred)
        {
            headerX = ideal;
            rightEnd = ideal + header;
        }
        var available = Math.Max(0, rightEnd - headerX);
        var actual = Math.Min(available, header);
        // If the slot is wider than the header, the header is centred within the slot.
        if (actual < available)
            headerX = AwayFromZero(headerX + (available - actual) / 2);
        return new(width, parts.FixedLeft, parts.FixedRight, overflows, left, rightShown && parts.Right > 0, right, headerX, actual, centred);
    }

    /// <summary>
    /// The margins are passed by ref because room below the minimum header width shrinks them in
    /// place. Room 200 gives left 150, right 2 and header 32; the reduction (70-32)/152 = 0.25
    /// yields left 113 and right 2.
    /// </summary>
    private static (double Left, double Right) Shares(double room, ref double marginLeft, ref double marginRight)
    {
        var left = AwayFromZero(room * LeftShare);
        var right = AwayFromZero(room * RightShare);
        var header = Math.Max(0, AwayFromZero(room - left - marginLeft - marginRight - right));
        if (header >= HeaderMinWidth) return (left, right);
        if (room < HeaderMinWidth)
        {
            // The scale never drops below a quarter, so room 40 turns each margin of 8 into
            // floor(4.57) = 4.
            var scale = Math.Max(.25, room / HeaderMinWidth);
            marginLeft = Math.Floor(marginLeft * scale);
            marginRight = Math.Floor(marginRight * scale);
            return (0, 0);
        }
        if (left + right <= 0) return (left, right);
        var reduction = (HeaderMinWidth - header) / (left + right);
        return (Math.Max(0, AwayFromZero(left - reduction * left)), Math.Max(0, AwayFromZero(right - reduction * right)));
    }

    /// <summary>
    /// No gap is left before the header when there is no left content and the icon is shown.
    /// </summary>
    private static double MarginLeft(double left, bool iconShown) => left == 0 && iconShown ? 0 : 8;
    private static double AwayFromZero(double value) => Math.Round(value, MidpointRounding.AwayFromZero);
    internal readonly record struct Parts(double FixedLeft, double FixedRight, double Left, double Header, double Right, bool IconShown);
    internal readonly record struct Layout(
        double Width,
        double FixedLeft,
        double FixedRight,
        bool Overflows,
        double LeftWidth,
        bool RightShown,
        double RightWidth,
        double HeaderX,
        double HeaderWidth,
        bool HeaderCentred)
    {
        internal double LeftEnd => FixedLeft + LeftWidth;
        internal double RightStart => Width - FixedRight - RightWidth;
    }
}
