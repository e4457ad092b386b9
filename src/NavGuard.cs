namespace Solmerex.Player;

/// <summary>
/// Keeps the kiosk's top frame on the player: the virtual host the bundle is served from, the API,
/// or the folder of the file:// fallback. Anything else (a link, a redirect, an injected script)
/// is blocked and reported by origin only.
/// </summary>
internal static class NavGuard
{
    /// <summary>The host MainWindow maps the active bundle folder to.</summary>
    internal const string VirtualHost = "player.brixsignage.com";

    internal static bool IsAllowed(string? uri, string? apiBase, string? fallbackFileUri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var target)) return false;
        if (target.Scheme == Uri.UriSchemeHttps && target.IsDefaultPort
            && string.Equals(target.Host, VirtualHost, StringComparison.OrdinalIgnoreCase)) return true;
        if (Uri.TryCreate(apiBase, UriKind.Absolute, out var api) && (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
            && Uri.Compare(target, api, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0) return true;
        if (target.IsFile && Uri.TryCreate(fallbackFileUri, UriKind.Absolute, out var fallback) && fallback.IsFile)
        {
            var folder = Path.GetDirectoryName(fallback.LocalPath);
            var path = Path.GetFullPath(target.LocalPath);
            return folder != null && path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>scheme://host[:port] only: a path or query can carry a token.</summary>
    internal static string RedactToOrigin(string? uri)
    {
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)) return "(unparsable)";
        return u.Scheme + "://" + u.Host + (u.IsDefaultPort || u.Port < 0 ? "" : ":" + u.Port);
    }
}
