using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Solmerex.Player;

/// <summary>
/// A field reset without a keyboard: a USB stick with solmerex-reset.json at its root unpairs the
/// screen (clears the cached device token and wipes the WebView2 profile on the next start) and may
/// carry a pre-pair code for the page. Each request applies once, remembered by its content hash.
/// </summary>
internal static partial class UsbReset
{
    internal const string RequestFileName = "solmerex-reset.json";

    private static string AppliedFile => Path.Combine(PlayerPaths.CrashStateDir, "usb-reset-applied");

    /// <summary>Kept on disk, so a code applied by the running player survives its relaunch.</summary>
    private static string PrePairFile => Path.Combine(PlayerPaths.CrashStateDir, "usb-reset-prepair");

    /// <summary>Looks at the root of every ready removable drive; true when a new request was applied.</summary>
    internal static bool ScanAndApply()
    {
        IEnumerable<string> roots;
        try
        {
            roots = DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Removable && d.IsReady)
                .Select(d => d.RootDirectory.FullName).ToList();
        }
        catch { return false; }
        return ScanAndApply(roots);
    }

    internal static bool ScanAndApply(IEnumerable<string> roots)
    {
        bool applied = false;
        foreach (var root in roots)
        {
            try
            {
                var file = Path.Combine(root, RequestFileName);
                if (!File.Exists(file)) continue;
                var bytes = File.ReadAllBytes(file);
                var hash = Convert.ToHexString(SHA256.HashData(bytes));
                if (File.Exists(AppliedFile) && File.ReadAllLines(AppliedFile).Contains(hash)) continue;
                string? prePair = null;
                try { prePair = JsonNode.Parse(bytes)?["prePair"]?.GetValue<string>(); } catch { }
                CrashReporter.CacheDeviceToken(null);
                WebViewQuarantine.MarkForQuarantine();
                Directory.CreateDirectory(PlayerPaths.CrashStateDir);
                if (!string.IsNullOrWhiteSpace(prePair)) File.WriteAllText(PrePairFile, prePair.Trim());
                else File.Delete(PrePairFile);
                File.AppendAllLines(AppliedFile, new[] { hash });
                OutageJournal.Append("usb", "reset", new JsonObject { ["prePair"] = !string.IsNullOrWhiteSpace(prePair) });
                applied = true;
            }
            catch
            {
            }
        }
        return applied;
    }

    /// <summary>The pre-pair code of the last applied request, once; then it is forgotten.</summary>
    internal static string? ConsumePrePair()
    {
        try
        {
            if (!File.Exists(PrePairFile)) return null;
            var code = File.ReadAllText(PrePairFile).Trim();
            File.Delete(PrePairFile);
            return code.Length == 0 ? null : code;
        }
        catch { return null; }
    }
}
