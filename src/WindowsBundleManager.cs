/*
 * Keeps two on-disk slots of player web assets beside a bundled factory copy, installs each new
 * bundle into the slot that is not active, and falls back when an update fails to prove itself.
 * The slot state lives in a JSON file that every public method rereads. The expected order per
 * launch is OnLaunch, then ServeActiveAssetsDir to choose the folder to serve, then
 * MarkBootHealthy once the page is up. A launch without that confirmation counts against the
 * active slot. Three such launches, or an armed rollback marker, restore the last confirmed slot,
 * or the factory assets when there is none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
namespace Solmerex.Player;

public sealed class WindowsBundleManager
{
    private readonly string _bundlesDir;
    private readonly string _factoryAssetsDir;
    private readonly string? _factoryVersion;
    private readonly string _slotA, _slotB;
    private readonly string _stateFile;    
    private readonly string _rollbackMarker;
    /// <summary>
    /// Slot letter served in this process, set only by ServeActiveAssetsDir; it is null when
    /// factory assets were served, which stops MarkBootHealthy from confirming a slot that was
    /// never shown.
    /// </summary>
    private string? _bootedSlot;

    /// <summary>
    /// The three launches after an install raise Unconfirmed to 1, 2 and 3, and the third one
    /// triggers the rollback.
    /// </summary>
    public const int MaxFailedBoots = 3;

    public WindowsBundleManager()
        : this(Path.Combine(PlayerPaths.StateRoot, "bundles"),
               Path.Combine(AppContext.BaseDirectory, "assets"),
               typeof(WindowsBundleManager).Assembly.GetName().Version?.ToString())
    {
    }

    internal WindowsBundleManager(string bundlesDir, string factoryAssetsDir,
        string? factoryVersion = null)
    {
        _bundlesDir = bundlesDir;
        _factoryAssetsDir = factoryAssetsDir;
        _factoryVersion = factoryVersion;
        _slotA = Path.Combine(_bundlesDir, "slot-A");
        _slotB = Path.Combine(_bundlesDir, "slot-B");
        _stateFile = Path.Combine(_bundlesDir, "state.json");
        _rollbackMarker = Path.Combine(_bundlesDir, "rollback-armed");
    }

    public void OnLaunch()
    {
        // Only a rollback ends the launch here; if a marker existed but nothing was unconfirmed,
        // this launch is still counted below.
        if (ConsumeArmedRollback()) return;
        CountUnconfirmedAndMaybeRollback();
    }

    public void OnUnconfirmedRebuild() => CountUnconfirmedAndMaybeRollback();

    private void CountUnconfirmedAndMaybeRollback()
    {
        var st = ReadState();
        // This also covers both being null, so factory-only and confirmed states never build up a
        // count.
        if (st.Active == st.LastGood) return;
        st.Unconfirmed += 1;
        if (st.Unconfirmed >= MaxFailedBoots) Rollback(st);
        else WriteState(st);
    }

    public void MarkBootHealthy()
    {
        var st = ReadState();
        if (st.Active is null) return;
        // Skip when this process served the factory or another slot, so a healthy page does not
        // vouch for assets it did not load.
        if (_bootedSlot != st.Active) return;

        st.LastGood = st.Active;
        st.Unconfirmed = 0;
        WriteState(st);
        // Confirmation also cancels any pending armed rollback.
        try { if (File.Exists(_rollbackMarker)) File.Delete(_rollbackMarker); }
        catch { }
    }

    public bool ActiveIsUnconfirmed()
    {
        var st = ReadState();
        return st.Active != null && st.Active != st.LastGood;
    }

    public void ArmRollbackForNextLaunch()
    {
        // No marker is written when the active slot is already confirmed, because there would be
        // nothing to roll back.
        if (!ActiveIsUnconfirmed()) return;
        try
        {
            Directory.CreateDirectory(_bundlesDir);
            File.WriteAllText(_rollbackMarker, "1");   
        }
        catch { }
    }

    private bool ConsumeArmedRollback()
    {
        bool armed;
        try { armed = File.Exists(_rollbackMarker); }
        catch { armed = false; }          
        if (!armed) return false;

        // The marker is deleted before acting, so it triggers at most once even if the rollback
        // below fails to persist.
        try { File.Delete(_rollbackMarker); }
        catch { }                       

        var st = ReadState();
        if (st.Active != null && st.Active != st.LastGood)
        {
            Rollback(st);                 
            return true;
        }
        return false;
    }

    public bool InstallBundle(byte[] playerJs, string version)
    {
        string? stagedDir = null;
        try
        {
            Directory.CreateDirectory(_bundlesDir);
            // Removes stage-* folders left by earlier interrupted installs.
            SweepStagingDirs();       
            stagedDir = Path.Combine(_bundlesDir, "stage-" + Guid.NewGuid().ToString("N"));
            if (Directory.Exists(stagedDir))
                Directory.Delete(stagedDir, recursive: true);
            Directory.CreateDirectory(stagedDir);

            // The staged bundle starts as a full copy of the factory assets with only
            // dist/player.js replaced, so the slot still holds index.html and the other files.
            if (Directory.Exists(_factoryAssetsDir))
                CopyDirectory(_factoryAssetsDir, stagedDir);
            var distDir = Path.Combine(stagedDir, "dist");
            Directory.CreateDirectory(distDir);
            File.WriteAllBytes(Path.Combine(distDir, "player.js"), playerJs);

            return PromoteStagedBundle(stagedDir, version);
        }
        catch
        {
            // Any failure, including a failed copy fallback in PromoteStagedBundle, ends here and
            // returns false.
            return false;                             
        }
        finally
        {
            // A successful move consumes the staging folder, so this removes it only when
            // promotion did not.
            if (stagedDir != null && Directory.Exists(stagedDir))
                try { Directory.Delete(stagedDir, true); } catch { }
        }
    }

    /// <summary>The page's installBundle: the bundle travels as base64 with its SHA-256, which is
    /// checked again here, so a bundle corrupted on the way is never promoted.</summary>
    public bool InstallBundle(string base64, string sha256Hex, string version)
    {
        byte[] playerJs;
        try { playerJs = Convert.FromBase64String(base64); }
        catch { return false; }
        var actual = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(playerJs));
        // A null hash becomes empty and never matches; hex case and surrounding spaces are
        // ignored.
        if (!string.Equals(actual, (sha256Hex ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        return InstallBundle(playerJs, version);
    }

    private void SweepStagingDirs()
    {
        try
        {
            foreach (var d in Directory.GetDirectories(_bundlesDir, "stage-*"))
                try { Directory.Delete(d, true); } catch { }
        }
        catch { }
    }

    internal bool PromoteStagedBundle(string stagedDir, string version)
    {
        var st = ReadState();
        // The target is always the slot that is not active; with no active slot, A is used.
        string target = st.Active == "A" ? "B" : "A";
        var targetDir = target == "A" ? _slotA : _slotB;

        // When the slot about to be overwritten is the last confirmed one, forget it and persist
        // that first, so a crash mid-overwrite cannot roll back into a half-written folder; a
        // later rollback then goes to the factory assets.
        if (st.LastGood == target)
        {
            st.LastGood = null;               
            WriteState(st);
        }

        try { if (Directory.Exists(targetDir)) Directory.Delete(targetDir, recursive: true); }
        catch { }

        try
        {
            Directory.Move(stagedDir, targetDir);
        }
        catch
        {
            // If the move fails, copying is tried instead; an exception from the copy propagates
            // to InstallBundle's catch.
            CopyDirectory(stagedDir, targetDir);
            try { Directory.Delete(stagedDir, true); } catch { }
        }

        st.Active = target;
        var v = string.IsNullOrWhiteSpace(version) ? null : version;
        SetVersionOf(st, target, v);     
        st.ActiveVersion = v;             
        // Active now differs from LastGood, so the new install starts unconfirmed with a fresh
        // count.
        st.Unconfirmed = 0;
        WriteState(st);
        return true;                            
    }

    public string ActiveAssetsDir() => ResolveAssetsDir(out _);

    public string? ActiveCoreVersion()
    {
        try
        {
            ResolveAssetsDir(out var slot);
            // A null slot means the factory assets are served, so their version is reported.
            if (slot is null)
                return _factoryVersion;
            return VersionOf(ReadState(), slot) ?? _factoryVersion;
        }
        catch { return _factoryVersion; }
    }

    public string ServeActiveAssetsDir()
    {
        var dir = ResolveAssetsDir(out var servedSlot);
        _bootedSlot = servedSlot;
        return dir;
    }

    private string ResolveAssetsDir(out string? servedSlot)
    {
        var st = ReadState();
        string? slotDir = st.Active == "A" ? _slotA : st.Active == "B" ? _slotB : null;
        if (slotDir != null)
        {
            // A factory build newer than the slot's bundle wins; servedSlot stays null, so that
            // slot cannot be confirmed in this process.
            if (FactoryIsNewer(_factoryVersion, VersionOf(st, st.Active)))
            {
                servedSlot = null;
                return _factoryAssetsDir;
            }
            try
            {
                // A slot without index.html is skipped and the factory assets are served.
                if (File.Exists(Path.Combine(slotDir, "index.html")))
                {
                    servedSlot = st.Active;
                    return slotDir;
                }
            }
            catch { }
        }
        servedSlot = null;
        return _factoryAssetsDir;
    }

    public IReadOnlyList<object> GetPendingUpdates()
    {
        var st = ReadState();
        if (st.Active == null || st.Active == st.LastGood)
            return Array.Empty<object>();          
        // An unconfirmed update is not reported while its slot is not the one actually served.
        if (ActiveAssetsDir() == _factoryAssetsDir)
            return Array.Empty<object>();          

        long sizeMb = 0;
        try
        {
            var js = Path.Combine(ActiveAssetsDir(), "dist", "player.js");
            // The size is in whole megabytes, truncated: a 1.5 MB file reports 1, and anything
            // under 1 MB reports 0.
            if (File.Exists(js)) sizeMb = new FileInfo(js).Length / (1024 * 1024);
        }
        catch { }
        return new object[] { new { kind = "cms", version = VersionOf(st, st.Active) ?? "", sizeMb = (int)sizeMb, notes = (string?)null } };
    }

    private void Rollback(SlotState st)
    {
        // LastGood may be null, which sends serving back to the factory assets.
        st.Active = st.LastGood;              
        st.ActiveVersion = VersionOf(st, st.Active);   
        st.Unconfirmed = 0;
        WriteState(st);
        try
        {
            // The state is already written at this point; errors from reporting are swallowed.
            CrashReporter.Report("bundle-rollback",
                new Exception($"A/B bundle rolled back to {st.Active ?? "factory"} after {MaxFailedBoots} unconfirmed boots"));
        }
        catch { }
    }

    internal static bool FactoryIsNewer(string? factoryVersion, string? slotVersion)
    {
        // A missing version on either side keeps the slot.
        if (string.IsNullOrWhiteSpace(factoryVersion) || string.IsNullOrWhiteSpace(slotVersion))
            return false;
        static string TrimBuildMeta(string v)
        {
            // Cuts at the first '+' or '-', so "1.4.9-beta" becomes "1.4.9".
            int cut = v.IndexOfAny(new[] { '+', '-' });
            return (cut >= 0 ? v[..cut] : v).Trim();
        }
        static Version Normalize(Version v) => new(v.Major, v.Minor, v.Build < 0 ? 0 : v.Build);
        if (!Version.TryParse(TrimBuildMeta(factoryVersion), out var f)) return false;
        if (!Version.TryParse(TrimBuildMeta(slotVersion), out var s)) return false;
        return Normalize(f) > Normalize(s);
    }

    private static string? VersionOf(SlotState st, string? slot) =>
        slot == "A" ? st.VersionA : slot == "B" ? st.VersionB : null;

    private static void SetVersionOf(SlotState st, string slot, string? version)
    {
        if (slot == "A") st.VersionA = version;
        else if (slot == "B") st.VersionB = version;
    }

    private SlotState ReadState()
    {
        try
        {
            if (File.Exists(_stateFile))
            {
                var s = JsonSerializer.Deserialize<SlotState>(File.ReadAllText(_stateFile));
                if (s != null)
                {
                    // When the active slot's own version field is empty, ActiveVersion is copied
                    // into it so that VersionOf finds it.
                    if (s.Active != null && VersionOf(s, s.Active) is null &&
                        !string.IsNullOrWhiteSpace(s.ActiveVersion))
                        SetVersionOf(s, s.Active, s.ActiveVersion);
                    return s;
                }
            }
        }
        catch { }
        // A missing, unreadable or unparsable state file yields an empty state, which serves the
        // factory assets.
        return new SlotState();
    }

    private void WriteState(SlotState st)
    {
        // Write failures are swallowed, so callers cannot tell whether the state was persisted.
        try { Directory.CreateDirectory(_bundlesDir); AtomicFile.WriteAllText(_stateFile, JsonSerializer.Serialize(st)); } catch { }
    }

    private static void CopyDirectory(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        // Destination paths come from replacing the source string with dest, and existing files
        // are overwritten.
        foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(dir.Replace(source, dest));
        foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, file.Replace(source, dest), true);
    }

    /// <summary>
    /// Persisted state: Active and LastGood hold "A", "B" or null, and ActiveVersion duplicates the
    /// active slot's version.
    /// </summary>
    private sealed class SlotState
    {
        public string? Active { get; set; }
        public string? LastGood { get; set; }
        public string? ActiveVersion { get; set; }
        public string? VersionA { get; set; }
        public string? VersionB { get; set; }
        public int Unconfirmed { get; set; }
    }
}
