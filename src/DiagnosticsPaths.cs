namespace Solmerex.Player;

/// <summary>Where the diagnostics bundle reads from: the state root, the install folder and its config.</summary>
public sealed class DiagnosticsPaths
{
    public string? StateRoot { get; init; }

    public string? BaseDir { get; init; }

    public string? ConfigPath { get; init; }
}
