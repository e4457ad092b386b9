namespace Solmerex.Player;

/// <summary>
/// Whether a staged installer may run. A signed shell only hands over to an installer signed by
/// the same publisher; an unsigned shell is a development build, where the SHA-256 pin already
/// proves the bytes, so it does not block.
/// </summary>
internal static class ExeSignaturePolicy
{
    internal static bool ShouldLaunch(SignatureState current, SignatureState candidate) =>
        !current.Verified
        || (candidate.Verified && string.Equals(current.Signer, candidate.Signer, StringComparison.Ordinal));
}
