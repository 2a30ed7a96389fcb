namespace PELRELOR.Common;
/// <summary>
/// Character type
/// </summary>
public enum CharacterFeature
{
    /// <summary>
    /// Control character
    /// </summary>
    ControlCharacter = 0,
    /// <summary>
    /// Punctuation
    /// </summary>
    Punctuation = 1,
    /// <summary>
    /// Number
    /// </summary>
    Number = 2,
    /// <summary>
    /// Uppercase Alphabet
    /// </summary>
    UppercaseAlphabet = 3,
    /// <summary>
    /// Lowercase Alphabet
    /// </summary>
    LowercaseAlphabet = 4,
    /// <summary>
    /// Space
    /// </summary>
    Space = 5,
    /// <summary>
    /// Unknown
    /// </summary>
    Unknown = 6
}
