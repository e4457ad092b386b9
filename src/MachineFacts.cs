using System.Diagnostics.Eventing.Reader;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace Solmerex.Player;

/// <summary>
/// What Windows says about the machine, for the journal, the diagnostics bundle and the page.
/// Every reader answers null (or 0) where Windows can't be asked.
/// </summary>
internal static class MachineFacts
{
    /// <summary>Windows' boot counter (BootId), which rises by one with every boot.</summary>
    internal static int RebootCount()
    {
        if (!OperatingSystem.IsWindows()) return 0;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters");
            return key?.GetValue("BootId") is int id ? id : 0;
        }
        catch { return 0; }
    }

    /// <summary>Physical memory in bytes: installed and available.</summary>
    internal static (long? Total, long? Available) Memory()
    {
        if (!OperatingSystem.IsWindows()) return (null, null);
        try
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            return GlobalMemoryStatusEx(ref status) ? ((long)status.ullTotalPhys, (long)status.ullAvailPhys) : (null, null);
        }
        catch { return (null, null); }
    }

    /// <summary>The newest lines of the System event log.</summary>
    internal static IReadOnlyList<DiagnosticsInputs.EventEntry>? RecentSystemEvents(int max)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var reader = new EventLogReader(new EventLogQuery("System", PathType.LogName) { ReverseDirection = true });
            var lines = new List<DiagnosticsInputs.EventEntry>();
            while (lines.Count < max)
            {
                using var record = reader.ReadEvent();
                if (record == null) break;
                string? level = null, message = null;
                try { level = record.LevelDisplayName; } catch { level = record.Level?.ToString(); }
                try { message = record.FormatDescription(); } catch { }
                lines.Add(new DiagnosticsInputs.EventEntry(record.TimeCreated?.ToUniversalTime().ToString("o"),
                    level, record.Id, record.ProviderName, message));
            }
            return lines;
        }
        catch { return null; }
    }

    /// <summary>Serial number and model from the firmware's system record. They cannot change while
    /// the player runs, and the page asks for its identity every few seconds, so WMI is asked once.</summary>
    private static readonly Lazy<(string? Serial, string? Model)> Firmware = new(() => (
        Wmi("SELECT IdentifyingNumber FROM Win32_ComputerSystemProduct", "IdentifyingNumber").FirstOrDefault(),
        Wmi("SELECT Name FROM Win32_ComputerSystemProduct", "Name").FirstOrDefault()));

    /// <summary>The page's getIdentity: serial number and model from the firmware's system record,
    /// the Windows product, version and build, and the player's own facts.</summary>
    internal static JsonObject Identity(string playerAppVersion, string? webViewVersion)
    {
        var build = WindowsNt("CurrentBuildNumber");
        var revision = WindowsNt("UBR");
        return new JsonObject
        {
            ["dsn"] = Firmware.Value.Serial,
            ["model"] = Firmware.Value.Model,
            ["osName"] = WindowsNt("ProductName"),
            ["osVersion"] = OperatingSystem.IsWindows() ? Environment.OSVersion.Version.ToString() : null,
            ["buildNumber"] = build == null ? null : revision == null ? build : build + "." + revision,
            ["playerAppVersion"] = playerAppVersion,
            ["uptimeSec"] = IdentityFacts.OsUptimeSec(Environment.TickCount64),
            ["rebootCount"] = RebootCount(),
            ["webViewVersion"] = webViewVersion,
        };
    }

    /// <summary>The page's getResources: the state root's drive, the machine's memory and the display
    /// adapter (a real one before a software fallback).</summary>
    internal static JsonObject Resources(string stateRoot)
    {
        const long Mb = 1024 * 1024;
        long? storageTotal = null, storageFree = null;
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(stateRoot))!);
            storageTotal = drive.TotalSize / Mb;
            storageFree = drive.AvailableFreeSpace / Mb;
        }
        catch
        {
        }
        var (total, available) = Memory();
        return new JsonObject
        {
            ["storageTotalMb"] = storageTotal,
            ["storageFreeMb"] = storageFree,
            ["ramTotalMb"] = total / Mb,
            ["ramFreeMb"] = available / Mb,
            ["gpu"] = GpuFacts.Pick(Wmi("SELECT Name FROM Win32_VideoController", "Name")),
        };
    }

    /// <summary>A value under HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion.</summary>
    private static string? WindowsNt(string name)
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return key?.GetValue(name)?.ToString();
        }
        catch { return null; }
    }

    /// <summary>One property of every instance a WMI query returns, blanks left out.</summary>
    private static List<string> Wmi(string query, string property)
    {
        var values = new List<string>();
        if (!OperatingSystem.IsWindows()) return values;
        try
        {
            using var searcher = new ManagementObjectSearcher(query);
            foreach (var item in searcher.Get())
            {
                using (item)
                {
                    if (item[property]?.ToString()?.Trim() is { Length: > 0 } value) values.Add(value);
                }
            }
        }
        catch
        {
        }
        return values;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);
}
