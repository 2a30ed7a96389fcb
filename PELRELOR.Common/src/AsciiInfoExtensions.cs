/*
 * Classifies one byte as an ASCII control code, DELETE, punctuation, digit, uppercase letter or
 * lowercase letter, and returns an AsciiInfo whose Character is the glyph for printable bytes and
 * a mnemonic name for control codes. Codes outside these ranges, which include the space 0x20 and
 * every byte from 0x80 upward, come back as Unknown with the text UNKNOWN.
 */
namespace PELRELOR.Common
{
    public static class AsciiInfoExtensions
    {
        public static AsciiInfo GetAsciiInfo(this byte value)
        {
            var code = (int)value;

            // Control codes are tested first, so 0x00–0x1F take their names from the table in
            // GetControlCharacterInfo rather than a raw character.
            if (IsControlCharacter(code))
                return GetControlCharacterInfo(code);

            if (code == 0x7F)
                return new AsciiInfo(0x7F, "DELETE", CharacterFeature.ControlCharacter);

            if (code is >= 0x21 and <= 0x7E)
            {
                // The four arms cover 0x21–0x7E between them without overlap, so each printable
                // byte matches exactly one category.
                return code switch
                {
                    // punctuation characters between 0x21-0x2F, 0x3A-0x40, 0x5B-0x60, 0x7B-0x7E
                    (>= 0x21 and <= 0x2F) or (>= 0x3A and <= 0x40) or
                    (>= 0x5B and <= 0x60) or (>= 0x7B and <= 0x7E) =>
                        new AsciiInfo(code, ((char)value).ToString(), CharacterFeature.Punctuation),

                    // decimals characters between 0x30-0x39
                    (>= 0x30 and <= 0x39) =>
                        new AsciiInfo(code, ((char)value).ToString(), CharacterFeature.Number),

                    // uppercase alphabetes between 0x41-0x5A
                    (>= 0x41 and <= 0x5A) =>
                        new AsciiInfo(code, ((char)value).ToString(), CharacterFeature.UppercaseAlphabet),

                    // lowercase alphabetes 0x61-0x7A
                    (>= 0x61 and <= 0x7A) =>
                        new AsciiInfo(code, ((char)value).ToString(), CharacterFeature.LowercaseAlphabet),

                    _ => null
                };
            }

            return new AsciiInfo(code, "UNKNOWN", CharacterFeature.Unknown);
        }

        private static bool IsControlCharacter(int value)
            => value >= 0 && value <= 0x1F;

        private static AsciiInfo GetControlCharacterInfo(int value)
        {
            // The raw character is the fallback text, used only if a code has no table entry.
            var character = ((char)value).ToString();

            if (value is >= 0 and <= 0x1F)
            {
                // Names are indexed by code, so 0x0A maps to LF and 0x1B to ESC; the table holds
                // one entry for each of the 32 codes 0x00–0x1F.
                string[] specialCharacters =
                [
                    "NULL",
                    "SOH",
                    "STX",
                    "ETX",
                    "EOT",
                    "ENQ",
                    "ACK",
                    "BEL",
                    "BS",
                    "TAB",
                    "LF",
                    "VT",
                    "FF",
                    "CR",
                    "SO",
                    "SI",
                    "DLE",
                    "DC1",
                    "DC2",
                    "DC3",
                    "DC4",
                    "NAK",
                    "SYN",
                    "ETB",
                    "CAN",
                    "EM",
                    "SUB",
                    "ESC",
                    "FS",
                    "GS",
                    "RS",
                    "US"
                ];

                if (value < specialCharacters.Length)
                    character = specialCharacters[value];
            }

            return new AsciiInfo(value, character, CharacterFeature.ControlCharacter);
        }
    }
}
