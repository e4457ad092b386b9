namespace Solmerex.Player;

/// <summary>
/// Whole-file writes that a crash or power cut cannot leave half done: the text goes to a
/// temporary file beside the target, which is then moved over it, so a reader finds either the
/// old file or the new one.
/// </summary>
internal static class AtomicFile
{
    internal static void WriteAllText(string path, string text)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text);
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // The temporary file is never left behind; the caller decides what a failed write means.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }
}
