namespace Solmerex.Player;

/// <summary>
/// A render-crash loop can come from a corrupt WebView2 profile. The window marks the profile for
/// quarantine before it relaunches, and the next start wipes it before WebView2 opens it again.
/// </summary>
internal static class WebViewQuarantine
{
    private static string Marker => Path.Combine(PlayerPaths.CrashStateDir, "webview-quarantine");

    private static string ProfileDir => Path.Combine(PlayerPaths.StateRoot, "webview-data");

    internal static void MarkForQuarantine()
    {
        try
        {
            Directory.CreateDirectory(PlayerPaths.CrashStateDir);
            File.WriteAllText(Marker, DateTimeOffset.UtcNow.ToString("o"));
        }
        catch
        {
        }
    }

    /// <summary>True when a marked profile was wiped. The player this start replaces may still be
    /// letting go of the profile, so the delete is retried for a while; a profile that still cannot
    /// be deleted keeps its marker for the next start.</summary>
    internal static bool ConsumeAndApply()
    {
        try
        {
            if (!File.Exists(Marker)) return false;
        }
        catch
        {
            return false;
        }
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            try
            {
                if (Directory.Exists(ProfileDir)) Directory.Delete(ProfileDir, recursive: true);
                File.Delete(Marker);
                return true;
            }
            catch
            {
                if (DateTime.UtcNow >= deadline) return false;
                Thread.Sleep(500);
            }
        }
    }
}
