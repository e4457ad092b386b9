namespace Solmerex.Player;

/// <summary>Whether a file's Authenticode signature verifies, and who signed it (null when unsigned).</summary>
internal sealed record SignatureState(bool Verified, string? Signer);
