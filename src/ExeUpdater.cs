using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Solmerex.Player;

/// <summary>
/// Applies a staged self-update: a signed installer, SHA256-checked, run SILENTLY — `msiexec /qn`
/// for an .msi (through a hidden PowerShell launcher that waits for the shell to exit), the
/// installer itself for anything else. The flow:
///
/// 1. fetch the binary; SHA256 must match the JSON's hex exactly or we discard;
/// 2. write a pending marker {path, sha256, version, attempts} in the update state dir;
/// 3. on next startup: if pending exists, the file still matches the recorded hash, is an
///    installer and passes the signature policy, launch it and mark the attempt — the caller
///    exits so the installer can replace the shell's files. Past <see cref="MaxApplyAttempts"/>
///    the marker is consumed for good and a staged failure is reported;
/// 4. on the NEXT startup, resolve the marker by the shell version on disk: installed version ≥
///    attempted → consume. Otherwise the launcher's exit code (<see cref="ApplyResultPath"/>)
///    decides: <c>3010</c>/<c>1641</c> (reboot required) consume the marker at once and report,
///    exhausted attempts consume and report, anything else leaves the marker for one retry.
///    A malformed result file is treated as "no result yet".
///
/// The version comes from the JSON, the installer's file name from the URL's extension.
/// </summary>
internal static class ExeUpdater
{
    private static readonly string StateDir = PlayerPaths.UpdateStateDir;
    private static readonly string PendingMarker = Path.Combine(StateDir, "pending-update.json");

    /// <summary>Installer ceiling: low enough that a hostile/looping source cannot fill the disk.</summary>
    internal const long MaxInstallerBytes = 300L * 1024 * 1024;
    private const int CopyBufBytes = 64 * 1024;
    /// <summary>Applies the SAME staged marker may attempt before it is consumed for good.
    /// The first failure keeps the marker for ONE retry; the second failure consumes it and a
    /// staged failure is reported.</summary>
    internal const int MaxApplyAttempts = 2;

    // One in-flight stage at a time.
    private static int _stageInFlight;

    internal static bool IsWellFormedSha256(string? value)
    {
        var v = value?.Trim();
        // Trim first, so a hash with surrounding whitespace still counts as well-formed;
        // StageFromUrl trims again before use.
        if (v == null || v.Length != 64) return false;
        foreach (var ch in v) if (!Uri.IsHexDigit(ch)) return false;
        return true;
    }

    internal sealed record Pending(string Path, string Sha256, string Version, string StagedAt, int Attempts = 0, string? AppliedAt = null);

    /// <summary>The apply-result file: what the LAUNCHED installer actually exited with, written
    /// by the launcher script beside the pending marker.</summary>
    internal sealed record ApplyResult(int ExitCode, string At, string? Version);

    internal const int VersionConfirmPolls = 15;

    /// <summary>How long after the launch an armed marker whose disk version cannot be read is
    /// left alone before the apply is attempted again.</summary>
    internal static readonly TimeSpan CommitGrace = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan VersionConfirmInterval = TimeSpan.FromSeconds(2);

    /// <summary>Longest the detached msiexec launcher will wait for the old shell's process to
    /// exit before it force-stops it.</summary>
    internal const int MsiApplyExitWaitSeconds = 90;

    /// <summary>Where the detached launcher writes what msiexec.exe actually exited with,
    /// sibling of the pending marker.</summary>
    internal static readonly string ApplyResultPath = Path.Combine(StateDir, "apply-result.json");

    /// <summary>3010: success, reboot required; 1641: success, reboot initiated.</summary>
    internal static bool IsRebootRequiredExit(int code) => code is 3010 or 1641;

    internal static ApplyResult? ReadApplyResult()
    {
        try
        {
            if (!File.Exists(ApplyResultPath)) return null;
            // Case-insensitive so the script's camelCase keys (exitCode, at, version) bind to the
            // record's PascalCase properties.
            return JsonSerializer.Deserialize<ApplyResult>(File.ReadAllText(ApplyResultPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    internal static void ClearApplyResult()
    {
        try { if (File.Exists(ApplyResultPath)) File.Delete(ApplyResultPath); } catch { }
    }

    // Decides whether a marker whose version did not apply is consumed (and reported): a
    // reboot-required exit for this version, or exhausted attempts. Otherwise it stays for a retry.
    internal static (bool DiscardAndReport, string Facts) JudgeNotApplied(
        Pending pending, ApplyResult? result)
    {
        // An exit code only counts when the result names no version or THIS marker's version.
        var versionsKnown = result != null && (string.IsNullOrEmpty(result.Version)
            || string.Equals(result.Version, pending.Version, StringComparison.OrdinalIgnoreCase));
        // The exit code is added to the facts only when it belongs to this marker's version, so an
        // older run's result is never reported against a newer version.
        var exitPart = versionsKnown ? $" exit={result!.ExitCode}" : string.Empty;
        if (versionsKnown && IsRebootRequiredExit(result!.ExitCode))
            // Reboot-required exits are an apply failure on arrival.
            return (true, "installer-reboot-required" + exitPart + " (a file was in use; the swap waits for a reboot)");
        // Exhausted attempts consume and report, exit code or not.
        if (pending.Attempts >= MaxApplyAttempts) return (true, "installer-did-not-apply" + exitPart);
        // First failure with Attempts = 1 stays below MaxApplyAttempts = 2 and keeps the marker;
        // after the second launch Attempts = 2 and it is consumed.
        return (false, "installer-did-not-apply" + exitPart);
    }

    // MSI is OLE2/compound (D0 CF 11 E0 A1 B1 1A E1); an .exe installer starts with MZ.
    // Anything else is not an installer and never gets launched.
    internal static bool HasInstallerMagic(string path)
    {
        try
        {
            Span<byte> head = stackalloc byte[8];
            using var fs = File.OpenRead(path);
            int n = 0;
            // Read may return fewer bytes than asked, so it loops until the header is full or the
            // stream ends.
            while (n < head.Length)
            {
                int read = fs.Read(head[n..]);
                if (read <= 0) break;
                n += read;
            }
            // MZ needs only two bytes, so a file shorter than 8 bytes can still pass as an .exe;
            // the MSI check needs all eight.
            if (n >= 2 && head[0] == 'M' && head[1] == 'Z')
                return true;
            if (n >= 8 && head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0
                    && head[4] == 0xA1 && head[5] == 0xB1 && head[6] == 0x1A && head[7] == 0xE1)
                return true;
            return false;
        }
        catch { return false; }
    }

    /// <summary>Downloads the installer, verifies SHA256, writes the pending marker. Returns true only
    /// when a binary is staged and ready for the next startup to apply.</summary>
    public static async Task<bool> StageFromUrl(string url, string expectedSha256, string version)
    {
        // A concurrent call returns false without touching the marker, so callers cannot tell
        // "busy" from "failed".
        if (!TryBeginStage()) return false; // a stage is already running
        try
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            if (!IsWellFormedSha256(expectedSha256)) return false;
            var wantSha = expectedSha256.Trim().ToLowerInvariant();

            // Already staged (and still intact)? Don't redownload.
            var cur = ReadPending();
            // The stored hash is lowercase (see wantSha), so the plain == comparison works only
            // because both sides were normalised.
            if (cur != null && cur.Sha256 == wantSha && File.Exists(cur.Path))
            {
                // A staged file that no longer hashes or is not an installer is dropped and fetched again.
                var staged = Sha256OfFile(cur.Path);
                if (staged.Equals(wantSha, StringComparison.OrdinalIgnoreCase) && HasInstallerMagic(cur.Path))
                    return true;
                // Dropping the marker before redownloading means an interrupted fetch never leaves
                // a marker pointing at a partial file.
                TryDelete(cur.Path);
                ClearPending();
            }

            Directory.CreateDirectory(StateDir);
            // The file name is fixed per extension, so a new stage overwrites any earlier download
            // of the same type.
            var dest = Path.Combine(StateDir, InstallerFileName(url));
            if (!await DownloadToFile(url, dest)) return false;

            var actual = Sha256OfFile(dest);
            if (!actual.Equals(wantSha, StringComparison.OrdinalIgnoreCase))
            {
                // The decisive boundary: nothing is staged, so nothing ever applies (or repeats).
                TryDelete(dest);
                return false;
            }
            // SHA already proved the published bytes; magic only rejects a non-installer
            // before it is ever marked pending.
            if (!HasInstallerMagic(dest))
            {
                TryDelete(dest);
                return false;
            }

            // A null version is stored as empty, which VersionApplied treats as already applied.
            var pending = new Pending(dest, wantSha, version ?? "", DateTimeOffset.UtcNow.ToString("o"));
            // The marker is written only after hash and magic pass; its presence is what makes the
            // next startup launch anything.
            AtomicFile.WriteAllText(PendingMarker, JsonSerializer.Serialize(pending));
            return true;
        }
        catch { return false; }
        finally { EndStage(); }
    }

    /// <summary>
    /// Returns true only for the caller that flips 0 → 1; each true must be paired with EndStage.
    /// </summary>
    internal static bool TryBeginStage() => Interlocked.CompareExchange(ref _stageInFlight, 1, 0) == 0;
    internal static void EndStage() => Interlocked.Exchange(ref _stageInFlight, 0);

    /// <summary>Called EARLY in startup. If a staged update exists and its file still verifies,
    /// launches the installer and returns true — the caller EXITS so the installer can replace the
    /// shell's files; the next startup settles the marker by version. A file that no longer hashes,
    /// is not an installer, fails the signature policy or cannot be launched is discarded.</summary>
    public static bool ApplyPendingIfAny() => ApplyPendingIfAny(null, null);

    internal static bool AppliedWithin(Pending pending, TimeSpan window, DateTimeOffset now)
    {
        if (string.IsNullOrWhiteSpace(pending.AppliedAt)) return false;
        if (!DateTimeOffset.TryParse(pending.AppliedAt, out var appliedAt)) return false;
        return now - appliedAt <= window;
    }

    internal static bool ApplyPendingIfAny(Action<ProcessStartInfo>? launch, Func<string, SignatureState>? verifySignature, Func<string?>? shellVersion = null, Func<DateTimeOffset>? now = null)
    {
        try
        {
            var pending = ReadPending();
            if (pending == null) return false;
            if (!File.Exists(pending.Path)) { ClearPending(); return false; }

            // An armed marker whose version is already the shell on disk is consumed instead of
            // launched again.
            if (!string.IsNullOrEmpty(pending.AppliedAt))
            {
                // Only an armed marker is checked against the disk; a fresh marker goes straight
                // to verification and launch.
                var onDisk = shellVersion ?? ShellVersionOnDisk;
                var probe = SafeProbe(onDisk);
                if (VersionApplied(pending.Version, probe))
                {
                    TryDelete(pending.Path);
                    ClearPending();
                    return false;
                }
                // An armed marker with an unreadable disk version is left alone inside the commit
                // grace; past it the apply is attempted again.
                if (string.IsNullOrWhiteSpace(probe)
                    && AppliedWithin(pending, CommitGrace, (now ?? (() => DateTimeOffset.UtcNow))()))
                    return false;
            }

            // The marker hash must still describe the staged binary every time.
            var actual = Sha256OfFile(pending.Path);
            if (!actual.Equals(pending.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                DiscardPending(pending);
                return false;
            }
            if (!HasInstallerMagic(pending.Path))
            {
                DiscardPending(pending);
                ExeUpdateProbation.ReportStagedFailure(pending.Version, "not-a-windows-installer");
                return false;
            }

            // The installer must pass the signature policy against the running shell.
            var verify = verifySignature ?? AuthenticodeVerifier.VerifyFile;
            if (!ExeSignaturePolicy.ShouldLaunch(verify(CurrentShellPath()!), verify(pending.Path)))
            {
                DiscardPending(pending);
                ExeUpdateProbation.ReportStagedFailure(pending.Version, "authenticode-refused");
                return false;
            }

            // Checked after hash, magic and signature, so an exhausted marker whose file has since
            // gone bad is reported as that fault instead.
            if (pending.Attempts >= MaxApplyAttempts) { DiscardPending(pending); ExeUpdateProbation.ReportStagedFailure(pending.Version, "apply-attempts-exhausted"); return false; }

            // The replace is recorded before launching; a null launch plan or a failed start
            // resolves it again with ResolveOpen so it is not left open.
            ExeUpdateProbation.RecordReplace(pending.Version, 0L);
            var psi = BuildLaunch(pending.Path, pending.Version);
            if (psi == null) { DiscardPending(pending); ExeUpdateProbation.ResolveOpen(); return false; }
            try
            {
                if (launch == null) Process.Start(psi);
                else launch(psi);
            }
            catch
            {
                // A failed launch is discarded and reported against the staged version.
                DiscardPending(pending);
                ExeUpdateProbation.ResolveOpen();
                ExeUpdateProbation.ReportStagedFailure(pending.Version, "launch-failed");
                return false;
            }
            // Record the attempt; the next startup settles the marker by version.
            MarkApplied(pending);
            return true; // caller must Environment.Exit(0)
        }
        catch { return false; }
    }

    private static void DiscardPending(Pending pending)
    {
        TryDelete(pending.Path);
        ClearPending();
        // The result file is cleared together with the marker so a later version never inherits
        // this run's exit code.
        ClearApplyResult();
    }

    private static string? CurrentShellPath()
    {
        try { return Environment.ProcessPath; } catch { return null; }
    }

    internal static Pending? ReadPending()
    {
        // A corrupt marker reads as null, so it is ignored, not cleared, and stays on disk.
        try { return File.Exists(PendingMarker) ? JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingMarker)) : null; }
        catch { return null; }
    }

    internal static void ClearPending() { try { if (File.Exists(PendingMarker)) File.Delete(PendingMarker); } catch { } }

    internal static void MarkApplied(Pending pending, Func<DateTimeOffset>? now = null)
    {
        try
        {
            // Attempts is bumped and AppliedAt stamped in one atomic write; the next startup's
            // ResolveAppliedMarker and the retry path both depend on AppliedAt being set once a
            // launch happened.
            var marked = pending with { Attempts = pending.Attempts + 1, AppliedAt = (now?.Invoke() ?? DateTimeOffset.UtcNow).ToString("o") };
            AtomicFile.WriteAllText(PendingMarker, JsonSerializer.Serialize(marked));
        }
        catch { ClearPending(); }
    }

    // --------------------------------------------------------------------------------------------
    // "Did it apply?" — "the launcher started" is NEVER evidence: the question is always "did the
    // shell binary on disk move to the staged version".
    // --------------------------------------------------------------------------------------------

    /// <summary>True when the staged version is installed: the disk's shell version catches up to or
    /// passes the markered one. An unreadable disk version is "not applied".</summary>
    internal static bool VersionApplied(string? pendingVersion, string? onDiskVersion)
    {
        // Only leading v/V is stripped, so "v10.2" and "10.2" compare equal.
        var want = pendingVersion?.Trim().TrimStart('v', 'V');
        // An empty staged version counts as applied, so a marker without a version is consumed on
        // its first check rather than retried.
        if (string.IsNullOrWhiteSpace(want)) return true;   // nothing markered → nothing to judge
        var have = onDiskVersion?.Trim().TrimStart('v', 'V');
        if (string.IsNullOrWhiteSpace(have)) return false;

        // Staged 10.1.1.0 vs disk product 10.1.1: Version.TryParse leaves a missing part at -1, so
        // missing build and revision parts count as 0 and the two compare equal.
        static Version Normalize(Version v) => new(v.Major, v.Minor, v.Build < 0 ? 0 : v.Build, v.Revision < 0 ? 0 : v.Revision);
        if (Version.TryParse(want, out var w) && Version.TryParse(have, out var h)) return Normalize(h) >= Normalize(w);
        return string.Equals(want, have, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Settles an applied marker against the running shell's file version.</summary>
    public static void ResolveAppliedMarker() => ResolveAppliedMarker(ShellVersionOnDisk, null);

    /// <summary>Called at the NEXT startup: settles a marked applied update by its disk version.
    /// Consumes the marker when
    ///  - the installed version ≥ the attempted version (done — the shell really moved), or
    ///  - the version is still behind after the confirm polls and the launcher reported a
    ///    reboot-required exit for this version, or the attempts are exhausted (a staged failure
    ///    is reported unless there is no evidence at all).
    /// Otherwise the marker stays for one retry.</summary>
    internal static void ResolveAppliedMarker(
        Func<string?> shellVersionProbe, Action<string>? log, Action<TimeSpan>? sleep = null)
    {
        try
        {
            var pending = ReadPending();
            if (pending == null || string.IsNullOrEmpty(pending.AppliedAt)) return;

            // Poll the disk version briefly; the installer may still be finishing.
            sleep ??= t => System.Threading.Thread.Sleep(t);
            string? disk = null;
            for (var poll = 0; poll < VersionConfirmPolls; poll++)
            {
                disk = SafeProbe(shellVersionProbe);
                if (VersionApplied(pending.Version, disk)) break;
                // No sleep after the last poll: 15 polls at 2 s wait at most 14 × 2 = 28 s before
                // giving up.
                if (poll < VersionConfirmPolls - 1) sleep(VersionConfirmInterval);
            }

            // Re-checked after the loop because the loop also ends when every poll fails.
            if (VersionApplied(pending.Version, disk))
            {
                log?.Invoke("update applied: shell on disk is " + (disk ?? "(unknown)") + " — consuming marker");
                TryDelete(pending.Path);
                ClearPending();
                ClearApplyResult();
                return;
            }

            // A reboot-required exit or exhausted attempts consume the marker; otherwise it stays.
            var result = ReadApplyResult();
            var (discard, facts) = JudgeNotApplied(pending, result);

            // When nothing was readable (no disk version, no result file) the marker is still
            // consumed, but no staged failure is reported, so a probe failure alone never counts
            // as a failed install.
            if (discard) { log?.Invoke($"update did NOT apply after {pending.Attempts} attempt(s) (disk={disk ?? "(unknown)"}, {facts}) — consuming marker"); DiscardPending(pending); if (!string.IsNullOrWhiteSpace(disk) || result != null) ExeUpdateProbation.ReportStagedFailure(pending.Version, facts); else log?.Invoke("…on-disk version unreadable — not reporting a staged failure on no evidence"); return; }

            log?.Invoke($"update did NOT apply (disk={disk ?? "(unknown)"}, want={pending.Version}, {facts}) — leaving marker for one retry");
        }
        catch { /* non-fatal */ }
    }

    private static string? SafeProbe(Func<string?>? probe) { try { return probe?.Invoke(); } catch { return null; } }

    private static string? ShellVersionOnDisk()
    {
        try
        {
            var exe = CurrentShellPath();
            if (string.IsNullOrEmpty(exe)) return null;
            var info = FileVersionInfo.GetVersionInfo(exe);
            return info.ProductVersion ?? info.FileVersion;
        }
        catch { return null; }
    }

    /// <summary>MSI → a hidden PowerShell launcher that waits for the running shell to exit, runs
    /// `msiexec /i "<msi>" /qn /norestart BRIXOTA=1` and records its exit code. Any other installer
    /// is started directly.</summary>
    private static ProcessStartInfo? BuildLaunch(string installerPath, string version)
    {
        // Dispatch goes by the staged file's extension, set at stage time from the URL.
        if (Path.GetExtension(installerPath).ToLowerInvariant() == ".msi")
            return BuildMsiApplyLauncher(installerPath, ApplyResultPath, version);
        // UseShellExecute lets Windows handle elevation prompts for an .exe, but then there is no
        // exit code recorded.
        return new ProcessStartInfo(installerPath) { UseShellExecute = true };
    }

    // The script travels as -EncodedCommand, so no path needs command-line quoting.
    internal static ProcessStartInfo BuildMsiApplyLauncher(string installerPath, string resultPath, string version)
    {
        var script = MsiApplyScript(installerPath, resultPath, version);
        // PowerShell's -EncodedCommand expects Base64 of UTF-16LE text, which is why
        // Encoding.Unicode is used here; UTF-8 bytes would decode to garbage on the other side.
        var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));
        return new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand " + encoded,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
    }

    // Script body (single-quoted-literal safe): wait up to MsiApplyExitWaitSeconds for the shell
    // process to exit, force-stop it, run msiexec silently and write its exit code as JSON.
    internal static string MsiApplyScript(string installerPath, string resultPath, string version)
    {
        // Doubling each single quote is PowerShell's only escape inside a single-quoted literal,
        // so a path like C:\it's\x.msi becomes 'C:\it''s\x.msi' and cannot end the string early or
        // inject script.
        static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
        return string.Join("; ", new[] {
            "$ErrorActionPreference='SilentlyContinue'",
            "$msi=" + Lit(installerPath),
            "$out=" + Lit(resultPath),
            "$ver=" + Lit(version ?? ""),
            $"$deadline=(Get-Date).AddSeconds({MsiApplyExitWaitSeconds})",
            "while (((Get-Process -Name " + Lit(Brand.ProcessName) + " -ErrorAction SilentlyContinue" +
                " | Measure-Object).Count -gt 0) -and ((Get-Date) -lt $deadline)) { Start-Sleep -Milliseconds 500 }",
            "Get-Process -Name " + Lit(Brand.ProcessName) + " -ErrorAction SilentlyContinue | Stop-Process -Force -ErrorAction SilentlyContinue",
            "Start-Sleep -Seconds 1",
            "$p=Start-Process -FilePath 'msiexec.exe' -ArgumentList @('/i', ('\"' + $msi + '\"'), '/qn', '/norestart', 'BRIXOTA=1') -Wait -PassThru",
            "$code=if ($p) { $p.ExitCode } else { -1 }",
            "$json='{\"exitCode\":' + $code + ',\"at\":\"' + [DateTime]::UtcNow.ToString('o') + '\",\"version\":\"' + $ver + '\"}'",
            "[IO.File]::WriteAllText($out, $json)",
        });
    }

    private static string InstallerFileName(string url)
    {
        var ext = ".exe";
        try
        {
            var u = new Uri(url);
            var e = Path.GetExtension(u.AbsolutePath).ToLowerInvariant();
            // Any extension other than .msi or .exe, or an unparsable URL, falls back to .exe,
            // which then decides BuildLaunch's non-MSI path.
            if (e is ".msi" or ".exe") ext = e;
        }
        catch { }
        return "solmerex-shell-update" + ext;
    }

    internal static string Sha256OfFile(string path)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    // Streams — never buffers — and re-checks the content length AND the running byte count: a
    // source that lies about Content-Length must not get to fill the disk.
    private static async Task<bool> DownloadToFile(string url, string dest)
    {
        try
        {
            using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!res.IsSuccessStatusCode) return false;
            // A declared oversize length is rejected before any bytes are written; a missing
            // length falls through to the running count below.
            if (res.Content.Headers.ContentLength is { } len && len > MaxInstallerBytes) return false;

            await using var body = await res.Content.ReadAsStreamAsync();
            await using var outFs = File.Create(dest);
            var buf = new byte[CopyBufBytes];
            long total = 0;
            int n;
            while ((n = await body.ReadAsync(buf)) > 0)
            {
                total += n;
                // The stream is closed before deleting, because an open handle on Windows would
                // make the delete fail silently inside TryDelete.
                if (total > MaxInstallerBytes) { outFs.Close(); TryDelete(dest); return false; }
                await outFs.WriteAsync(buf.AsMemory(0, n));
            }
            // An empty body counts as failure, so a zero-byte file never reaches hashing.
            return total > 0;
        }
        catch { TryDelete(dest); return false; }
    }

    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
}
