using System.Text.Json.Nodes;

namespace Solmerex.Player;

/// <summary>
/// The server halts a shell rollout that breaks screens. It learns which version was being
/// installed from the open probation row written just before the installer runs, and from the
/// staged failures reported here.
/// </summary>
internal static class ExeUpdateProbation
{
    private static string ProbationFile => Path.Combine(PlayerPaths.UpdateStateDir, "probation.json");

    /// <summary>Opens the probation row of the version whose installer is about to run; atMs 0 is now.</summary>
    internal static void RecordReplace(string version, long atMs)
    {
        try
        {
            var at = atMs > 0 ? atMs : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Directory.CreateDirectory(PlayerPaths.UpdateStateDir);
            AtomicFile.WriteAllText(ProbationFile, new JsonObject { ["version"] = version, ["replacedAtMs"] = at }.ToJsonString());
            OutageJournal.Append("update", "replace", new JsonObject { ["version"] = version }, at);
        }
        catch
        {
        }
    }

    /// <summary>The installer never ran, so there is nothing on probation.</summary>
    internal static void ResolveOpen()
    {
        try { if (File.Exists(ProbationFile)) File.Delete(ProbationFile); } catch { }
    }

    internal static void ReportStagedFailure(string version, string reason) =>
        CrashReporter.Report("exe-update-staged-failure",
            new Exception($"staged shell update {version} failed: {reason}"));
}
