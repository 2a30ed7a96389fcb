/*
 * Holds one classified byte: its numeric code, a display string (the glyph or a control-code name)
 * and its category.
 */
namespace PELRELOR.Common
{
    public class AsciiInfo
    {
        public int Value { get; set; }
        public string Character { get; set; }
        public CharacterFeature Feature { get; set; }

        public AsciiInfo(int value, string character, CharacterFeature feature)
        {
            this.Value = value;
            this.Character = character;
            this.Feature = feature;
        }
    }
}
