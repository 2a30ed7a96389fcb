/*
 * Turns one byte into a printable ASCII label. Control codes become their standard mnemonic names,
 * optionally wrapped in brackets, and bytes above 127 give an empty string.
 */
namespace PELRELOR.ViewModel;

public static class ByteHelper
{
    public static string ToVisibleAscii(this byte value, bool specialWordHighlighting = false)
    {
        if (value > 127)
        {
            return string.Empty;
        }

        string[] specialChars = [
            "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT", "FF", "CR", "SO", "SI", "DLE",
            "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US"
        ];

        if (value < 32)
        {
            // The byte value is itself the array index, so 10 gives LF, or [LF] with highlighting
            // on.
            return specialWordHighlighting ? $"[{specialChars[value]}]" : specialChars[value];
        }
        else if (value == 127)
        {
            return specialWordHighlighting ? "[DEL]" : "DEL";
        }
        else
        {
            return ((char)value).ToString();
        }
    }
}
