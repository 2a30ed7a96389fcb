/*
 * Replaces each character below 32 and each of " * / : < > ? \ | with an underscore, one for one,
 * so the result keeps the input's length; null input throws.
 */
namespace PELRELOR.Common;

public static class FileNameSanitizer
{
    public static string ReplaceInvalidCharacters(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        var characters = name.ToCharArray();
        for (var i = 0; i < characters.Length; i++)
        {
            var c = characters[i];
            if (c < 32 || c == '"' || c == '*' || c == '/' || c == ':' || c == '<'
                || c == '>' || c == '?' || c == '\\' || c == '|')
                characters[i] = '_';
        }
        return new string(characters);
    }
}
