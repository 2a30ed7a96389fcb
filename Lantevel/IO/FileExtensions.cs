using System.Text;

namespace Lantevel.IO;

/// <summary>
/// File and folder helpers that take the path as the receiver.
/// </summary>
public static class FileExtensions
{
    /// <summary>
    /// Writes <paramref name="text"/> as UTF-8 to the file at <paramref name="path"/>, replacing it,
    /// and creates the folder first when it is missing.
    /// </summary>
    public static async Task WriteTextAsync(this string path, string text, CancellationToken cancellationToken = default)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        await File.WriteAllTextAsync(path, text, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Full paths of the files directly in the folder at <paramref name="folderPath"/>; none when
    /// the folder does not exist.
    /// </summary>
    public static string[] GetAllFiles(this string folderPath)
        => Directory.Exists(folderPath) ? Directory.GetFiles(folderPath) : [];
}
