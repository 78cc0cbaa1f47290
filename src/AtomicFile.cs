using System.Text;

namespace Jalbevia.Print.Core;

public static class AtomicFile
{
    /// <summary>
    /// The text goes to a temporary file in the same folder, reaches the disk, and then replaces the
    /// target, so a crash leaves either the old file or the new one, never half of one.
    /// </summary>
    public static void Write(string path, string text)
    {
        var temp = path + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write))
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
        }
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }
}
