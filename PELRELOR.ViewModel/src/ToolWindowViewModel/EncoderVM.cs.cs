/*
 * Turns user input into four encoded views for a docked tool window. In string mode the text is
 * encoded as UTF-7, UTF-8 and UTF-32 hex byte listings plus Base64. In hex mode the typed bytes
 * are decoded as text in each encoding, plus Base64. Each input setter and the mode setter call
 * one of two update methods, which write all four output properties so the toolkit's SetProperty
 * notifies bindings. A failed conversion puts the same formatted error message in every output
 * rather than leaving a mix of old and new values.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using PELRELOR.Model;
using PELRELOR.ViewModel.Properties;

namespace PELRELOR.ViewModel.ToolWindowViewModel
{
    public class EncoderVM : ToolWindowVM
    {
        /// <summary>
        /// Starts in string mode, so the string input drives the outputs until the mode is
        /// switched.
        /// </summary>
        bool _isStringMode = true;
        string _stringInput = string.Empty;
        string _hexInput = string.Empty;

        public EncoderVM()
        {
            SerializationId = "EncoderVM";
            Title = Resource.Encoder;
            DefaultDockSide = Model.ToolWindowStatus.ToolItemDockSide.RightTop;
        }

        public bool IsStringMode
        {
            get => _isStringMode;
            set
            {
                // Only a real change of mode recomputes the outputs, from the input that belongs
                // to the new mode; the other input is kept but ignored.
                if (SetProperty(ref _isStringMode, value))
                {
                    if (_isStringMode)
                        UpdateOutputsAsString();
                    else
                        UpdateOutputsAsHex();
                }
            }
        }

        public string StringInput
        {
            get => _stringInput;
            set
            {
                // An edit made while in hex mode is stored but leaves the outputs alone until the
                // mode switches back to string.
                if (SetProperty(ref _stringInput, value) && IsStringMode)
                {
                    UpdateOutputsAsString();
                }
            }
        }

        public string HexInput
        {
            get => _hexInput;
            set
            {
                // Likewise, hex edits made in string mode only take effect once hex mode is
                // selected.
                if (SetProperty(ref _hexInput, value) && !IsStringMode)
                {
                    UpdateOutputsAsHex();
                }
            }
        }

        // Outputs
        private string _utf7Output = "";
        public string Utf7Output
        {
            get => _utf7Output;
            set => SetProperty(ref _utf7Output, value);
        }

        private string _utf8Output = "";
        public string Utf8Output
        {
            get => _utf8Output;
            set => SetProperty(ref _utf8Output, value);
        }

        private string _utf32Output = "";
        public string Utf32Output
        {
            get => _utf32Output;
            set => SetProperty(ref _utf32Output, value);
        }

        private string _base64Output = "";
        public string Base64Output
        {
            get => _base64Output;
            set => SetProperty(ref _base64Output, value);
        }

        private void UpdateOutputsAsString()
        {
            try
            {
                // Null input is treated as empty, so empty text yields empty hex listings and an
                // empty Base64 string.
                var text = _stringInput ?? "";

                // UTF-7
                var bytesUtf7 = Encoding.UTF7.GetBytes(text);
                Utf7Output = BytesToHexString(bytesUtf7);

                // UTF-8
                var bytesUtf8 = Encoding.UTF8.GetBytes(text);
                Utf8Output = BytesToHexString(bytesUtf8);

                // UTF-32
                var bytesUtf32 = Encoding.UTF32.GetBytes(text);
                Utf32Output = BytesToHexString(bytesUtf32);

                // Base64
                Base64Output = Convert.ToBase64String(bytesUtf8);
            }
            catch (Exception ex)
            {
                var errorMsg = string.Format(CultureInfo.CurrentCulture, Resource.App_EncoderError, ex.Message);
                Utf7Output = errorMsg;
                Utf8Output = errorMsg;
                Utf32Output = errorMsg;
                Base64Output = errorMsg;
            }
        }

        private void UpdateOutputsAsHex()
        {
            try
            {
                var hexStr = _hexInput ?? "";
                // The bytes are parsed once and then read as text in each encoding; Base64 encodes
                // the raw bytes, so it matches the string-mode Base64 only when those bytes are
                // the UTF-8 form of the text.
                var bytes = HexStringToBytes(hexStr);

                Utf7Output = Encoding.UTF7.GetString(bytes);
                Utf8Output = Encoding.UTF8.GetString(bytes);
                Utf32Output = Encoding.UTF32.GetString(bytes);
                Base64Output = Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                var errorMsg = string.Format(CultureInfo.CurrentCulture, Resource.App_EncoderError, ex.Message);
                Utf7Output = errorMsg;
                Utf8Output = errorMsg;
                Utf32Output = errorMsg;
                Base64Output = errorMsg;
            }
        }

        private string BytesToHexString(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0) return "";
            // BitConverter writes uppercase pairs joined by dashes, such as "48-69"; swapping
            // dashes for spaces gives a listing that HexStringToBytes accepts back.
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        private byte[] HexStringToBytes(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex)) return Array.Empty<byte>();
            // Tokens are split on spaces and tabs and have their dashes removed, so "0A 1F",
            // "0A-1F" and "A 1F" all become "0A1F" and yield bytes 0x0A and 0x1F.
            var tokens = hex.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(token =>
                            {
                                token = token.Replace("-", "").Trim();
                                // Single-digit tokens are completed with a leading zero.
                                return token.Length == 1 ? "0" + token : token;
                            });
            var cleanHex = string.Join("", tokens);

            // Only single-character tokens are padded, so a longer odd-length token such as "ABC"
            // leaves an odd total and is rejected here rather than guessed at.
            if (cleanHex.Length % 2 != 0)
            {
                throw new FormatException(Resource.Mgr_HexPairRequired);
            }

            var bytes = new byte[cleanHex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Each byte is read from two consecutive characters of the joined string; a pair
                // that is not hex, such as "G1", throws, and the caller turns the exception into
                // the error text.
                if (!byte.TryParse(cleanHex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    throw new FormatException(Resource.Mgr_HexInvalidCharacter);
                }
            }
            return bytes;
        }
    }
}
