using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Solmerex.Player;

/// <summary>
/// Asks Windows (WinVerifyTrust) whether a file's Authenticode signature holds, so a staged
/// installer can be held to the running shell's publisher.
/// </summary>
internal static class AuthenticodeVerifier
{
    private static readonly SignatureState NotVerified = new(false, null);

    /// <summary>Never throws: an unsigned file, a broken signature or another OS reads as not verified.</summary>
    internal static SignatureState VerifyFile(string path)
    {
        try
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path) || !File.Exists(path)) return NotVerified;
            if (WinVerifyTrustFile(path) != 0) return NotVerified;
#pragma warning disable SYSLIB0057 // the signer of a signed file has no loader replacement
            using var cert = X509Certificate.CreateFromSignedFile(path);
#pragma warning restore SYSLIB0057
            return new SignatureState(true, cert.Subject);
        }
        catch { return NotVerified; }
    }

    private static int WinVerifyTrustFile(string path)
    {
        var file = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = filePtr,
            };
            var action = WintrustActionGenericVerifyV2;
            return WinVerifyTrust((IntPtr)(-1), ref action, ref data);
        }
        finally
        {
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);
}
