using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;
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
