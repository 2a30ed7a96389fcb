/*
 * Writes a whole text file by first writing a uniquely named temporary file beside it and then
 * replacing or moving it onto the target, so a failure while writing leaves any existing target
 * untouched.
 */
using System.IO;
using System.Text;

namespace PELRELOR.Common;

public static class AtomicFile
{
    public static void WriteAllText(string path, string contents, Encoding? encoding = null)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("Path is required.", nameof(path));

        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        encoding ??= Encoding.UTF8;
        // For example, data.json is first written as data.json.<32 hex digits>.tmp in the same
        // directory.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, contents ?? string.Empty, encoding);
            if (File.Exists(path))
            {
                File.Replace(temp, path, null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temp, path);
            }
        }
        finally
        {
            // Removes a leftover temp file after a failed swap; errors from this cleanup are
            // swallowed so the original exception propagates.
            try
            {
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch
            {
            }
        }
    }
}
