namespace Solmerex.Player;

/// <summary>
/// What the diagnostics bundle reports but does not read itself: the bridge gathers these from
/// Windows, WebView2 and the LAN endpoint, so the bundle stays testable on any machine.
/// </summary>
public sealed class DiagnosticsInputs
{
    /// <summary>One line of the System event log.</summary>
    public sealed record EventEntry(string? At, string? Level, long Id, string? Source, string? Message);

    /// <summary>Recent System event-log lines, newest first; null or empty is reported as omitted.</summary>
    public IReadOnlyList<EventEntry>? EventLog { get; init; }

    public long? MachineTotalMemoryBytes { get; init; }

    public long? MachineAvailableMemoryBytes { get; init; }

    public string? WebView2Version { get; init; }

    public string? BootReason { get; init; }

    public bool LanRunning { get; init; }

    public int LanPort { get; init; }

    public string? LanLastError { get; init; }
}
