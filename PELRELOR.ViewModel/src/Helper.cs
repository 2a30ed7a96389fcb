/*
 * String helpers that split text into lines and replace the final partial line. JSON loaders built
 * on Newtonsoft.Json, whose exceptions LoggingOnExceptionAspect catches and logs.
 */
using Newtonsoft.Json;
using System.Reflection;

namespace PELRELOR.ViewModel;

public static class Helper
{
    public static List<string>
    SplitByNewLine(this string input)
    {
        int prevNIndex = 0;
        List<string> strList = [];

        while (true)
        {
            int currNIndex = input.IndexOf('\n', prevNIndex);
            string value;
            if (currNIndex == -1)
            {
                value= input.Substring(prevNIndex);
                if (value.Length > 0)
                    strList.Add(value);
                break;
            }
            // Each piece keeps its trailing newline, so "a\nb" gives "a\n" and "b". Text ending in
            // a newline adds no empty last item, and an empty string gives an empty list.
            value = input.Substring(prevNIndex, (currNIndex - prevNIndex + 1));
            prevNIndex = currNIndex + 1;

            strList.Add(value);
        }
        return strList;
    }


    public static void ReplaceAfterNewLine(ref string str, string replacement)
    {
        // Keeps everything up to and including the last newline and replaces the rest, so "a\nb"
        // with "X" becomes "a\nX". Without a newline the string is left unchanged.
        int lastIndex = str.LastIndexOf("\n");
        if (lastIndex != -1)
            str = str.Substring(0, (lastIndex + 1)) + replacement;
    }

    [LoggingOnExceptionAspect]
    public static async Task<T?> LoadFromJsonAsync<T>(string fileFullPath)
    {
        return JsonConvert.DeserializeObject<T>(await File.ReadAllTextAsync(fileFullPath));
    }

    /// <summary>
    /// Copies every public writable property from the file onto an existing instance, except
    /// properties marked with the Newtonsoft JsonIgnore attribute.
    /// </summary>
    [LoggingOnExceptionAspect]
    public static async Task LoadFromJsonAsync<T>(this T obj, string fileFullPath)
    {
        // Properties that cannot be written, or that carry JsonIgnore, keep their current values
        // on obj.
        T loadedObj = JsonConvert.DeserializeObject<T>(await File.ReadAllTextAsync(fileFullPath))!;
        foreach (var prop in typeof(T).GetProperties())
        {
            if (prop.CanWrite && prop.GetCustomAttribute(typeof(JsonIgnoreAttribute)) is null)
            {
                var v = prop.GetValue(loadedObj);
                prop.SetValue(obj, v);
            }
        }
    }
}
