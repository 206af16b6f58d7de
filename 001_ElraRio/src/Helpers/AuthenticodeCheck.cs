using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ElraRio.Helpers;

/// <summary>Chain-built Authenticode trust, delegated to the OS through WinVerifyTrust. Unlike
/// comparing the signer subject string, it builds the full chain to a trusted root and enforces
/// validity, so a mis-chained / corrupt / untrusted-root signature is rejected.</summary>
internal static class AuthenticodeCheck
{
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WintrustData pWVTData);

    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    private static readonly IntPtr InvalidHandleValue = new(-1);
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeWholeChain = 1;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdSaferFlag = 0x100;
    /// <summary>
    /// Combined with the revocation setting below, every certificate but the root is checked for
    /// revocation, fetching the revocation data online when it is not cached.
    /// </summary>
    private const uint WtdRevocationCheckChainExcludeRoot = 0x00000080;

    /// <summary>True only if WinVerifyTrust confirms a complete, unexpired, unrevoked Authenticode
    /// chain to a trusted root and the signer CN can be read; the CN is surfaced for the audit log.</summary>
    public static (bool Trusted, string? Signer) IsChainTrustedSigned(string path)
    {
        // The OS verdict comes first. The signer name is read only after the file passed, and only
        // for the log.
        if (VerifySignature(path) != 0)
            return (false, null);
        string? signer = SignerCommonName(path);
        if (signer != null)
            return (true, signer);
        // A verified file whose signer name cannot be read still counts as untrusted, so the
        // caller always gets a non-null signer with a true result.
        return (false, null);
    }

    private static string? SignerCommonName(string path)
    {
        try
        {
            // The signer certificate is re-loaded from its raw bytes and disposed here. Any
            // failure, such as an unsigned file, returns null.
            using var cert = X509CertificateLoader.LoadCertificate(X509Certificate.CreateFromSignedFile(path).GetRawCertData());
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch { return null; }
    }

    private static int VerifySignature(string path)
    {
        var filePathPtr = Marshal.StringToHGlobalUni(path);
        IntPtr fileInfoPtr = IntPtr.Zero;
        try
        {
            int fileInfoSize = Marshal.SizeOf<WintrustFileInfo>();
            // The path pointer is borrowed from filePathPtr, which must stay allocated until both
            // WinVerifyTrust calls return. The finally block frees it last.
            var fileInfo = new WintrustFileInfo { cbStruct = (uint)fileInfoSize, pcwszFilePath = filePathPtr, hFile = IntPtr.Zero, pgKnownSubject = IntPtr.Zero };
            fileInfoPtr = Marshal.AllocHGlobal(fileInfoSize);
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var wvt = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeWholeChain,
                dwUnionChoice = WtdChoiceFile,
                pFile = fileInfoPtr,
                dwStateAction = WtdStateActionVerify,
                dwProvFlags = WtdSaferFlag | WtdRevocationCheckChainExcludeRoot,
            };
            var actionId = WintrustActionGenericVerifyV2;
            // Zero means the chain verified. Any nonzero status, including the -1 from the catch
            // below, makes IsChainTrustedSigned report untrusted.
            int verify = WinVerifyTrust(InvalidHandleValue, ref actionId, ref wvt);

            // The second call with the close action releases the state data the verify call left
            // in hWVTStateData, so it must follow even when verification failed. Only the first
            // result is returned.
            wvt.dwStateAction = WtdStateActionClose;
            WinVerifyTrust(InvalidHandleValue, ref actionId, ref wvt);
            return verify;
        }
        catch (Exception) { return -1; }
        finally
        {
            if (fileInfoPtr != IntPtr.Zero) Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(filePathPtr);
        }
    }

    /// <summary>
    /// Field order and widths must match the native WINTRUST_DATA layout. cbStruct carries the
    /// managed size so the native side can tell which fields are present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustData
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

    /// <summary>
    /// Mirrors the native WINTRUST_FILE_INFO. hFile is zero, so verification opens the file by
    /// path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }
}
