namespace Solmerex.Player;

public static partial class MaintenanceMode
{
    /// <summary>
    /// The page's setMaintenanceUntil: 0, or an expiry already past, resumes now; a value that is
    /// no instant is refused; otherwise the window is written, at most <see cref="Cap"/>
    /// from now, together with its issue time.
    /// </summary>
    internal static bool TryArm(double epochMs, DateTimeOffset now, string file)
    {
        if (epochMs == 0) return Clear(file);
        if (FromEpochMs(epochMs) is not { } expiry) return false;
        if (expiry <= now) return Clear(file);
        try
        {
            var cap = now + Cap;
            if (expiry > cap) expiry = cap;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            AtomicFile.WriteAllText(file, $"{expiry.ToUnixTimeMilliseconds()} {now.ToUnixTimeMilliseconds()}");
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            Invalidate();
        }
    }
}
