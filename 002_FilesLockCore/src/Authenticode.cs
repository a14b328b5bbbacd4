using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace FilesLock.Core;

/// <summary>
/// Decides whether a file is signed, and by whom. It does so the way Windows does: by asking the
/// operating system to verify the embedded Authenticode signature, rather than by comparing a thumbprint.
/// The certificate is only ever offered as context - it identifies the publisher, it does not vouch for the
/// file.
/// </summary>
[SupportedOSPlatform("windows")]
public static class Authenticode
{
    /// <summary>
    /// The policy GUID WINTRUST_ACTION_GENERIC_VERIFY_V2 - the one WinTrust applies when asked whether a
    /// file is signed.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint RevokeWholeChain = 1; // WTD_REVOKE_WHOLECHAIN
    private const uint UiNone = 2; // WTD_UI_NONE
    private const uint ChoiceFile = 1; // WTD_CHOICE_FILE
    private const uint StateActionVerify = 1; // WTD_STATEACTION_VERIFY
    private const uint StateActionClose = 2; // WTD_STATEACTION_CLOSE
    private const uint SaferFlag = 0x100; // WTD_SAFER_FLAG
    private const uint CacheOnlyUrlRetrieval = 0x1000; // WTD_CACHE_ONLY_URL_RETRIEVAL

    /// <summary>
    /// The trust failures kept apart rather than collapsed into a single rejection.
    /// </summary>
    private const int TrustENoSignature = unchecked((int)0x800B0100); // TRUST_E_NOSIGNATURE
    private const int TrustEBadDigest = unchecked((int)0x80096010); // TRUST_E_BAD_DIGEST
    private const int TrustEProviderUnknown = unchecked((int)0x800B0001); // TRUST_E_PROVIDER_UNKNOWN
    private const int CertEUntrustedRoot = unchecked((int)0x800B0109); // CERT_E_UNTRUSTEDROOT
    private const int CertEChaining = unchecked((int)0x800B010A); // CERT_E_CHAINING
    private const int CertEUntrustedTestRoot = unchecked((int)0x800B010D); // CERT_E_UNTRUSTEDTESTROOT

    /// <summary>
    /// Checks what is in the file - the single piece of evidence taken from it.
    /// </summary>
    /// <param name="path">The file to inspect.</param>
    /// <exception cref="FileNotFoundException">The path does not resolve to a file.</exception>
    public static SignatureReport Inspect(string path)
    {
        // Checked first so that a missing path throws instead of becoming an Unsigned verdict.
        if (!File.Exists(path))
            throw new FileNotFoundException("No such file.", path);

        // The verdict rests on this code alone. The signer is read separately and is filled in
        // even for Altered or UntrustedChain; SignedBy gates it on IsTrusted.
        var code = Verify(path);

        var verdict = code switch
        {
            0 => SignatureVerdict.Trusted,
            TrustENoSignature or TrustEProviderUnknown => SignatureVerdict.Unsigned,
            TrustEBadDigest => SignatureVerdict.Altered,
            // A real signature that cannot be traced to a trusted root. It is a signature, and the signer
            // is named, but an embedder decides what it earns rather than being given it.
            CertEUntrustedRoot or CertEChaining or CertEUntrustedTestRoot => SignatureVerdict.UntrustedChain,
            _ => SignatureVerdict.Rejected,
        };

        // The raw code is kept so that callers can still tell apart the failures that all map to
        // Rejected.
        return new SignatureReport(verdict, Organisation(path), code);
    }

    /// <summary>
    /// Who the certificate at least claims to belong to. Offered as context only - Windows deliberately gives
    /// no "subject name" verdict, because the subject is whatever the certificate says it is, and a file's
    /// good standing has to come from the verification above rather than from the name.
    /// </summary>
    private static string? Organisation(string path)
    {
        try
        {
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            var name = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            // Falls back to the full subject when the certificate has no simple name.
            return string.IsNullOrWhiteSpace(name) ? certificate.Subject : name;
        }
        catch (Exception error) when (error is CryptographicException or IOException or UnauthorizedAccessException)
        {
            // No signature table at all is not an error here - it is what an unsigned file looks like, and
            // the verdict has already said so.
            return null;
        }
    }

    /// <returns>
    /// Zero when the file's chain of trust was verified back to a root Windows holds, or the failure code
    /// otherwise - which Inspect() turns into the verdict it carries.
    /// </returns>
    private static int Verify(string path)
    {
        var file = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = Marshal.StringToCoTaskMemUni(path),
        };
        // The file info is copied to unmanaged memory because the trust data points at it. It is
        // freed only in finally, after the CLOSE call.
        var filePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
        Marshal.StructureToPtr(file, filePointer, fDeleteOld: false);

        var data = new WinTrustData
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
            dwUIChoice = UiNone,
            fdwRevocationChecks = RevokeWholeChain,
            dwUnionChoice = ChoiceFile,
            pFile = filePointer,
            dwStateAction = StateActionVerify,
            dwProvFlags = CacheOnlyUrlRetrieval | SaferFlag,
        };
        // The trust data is passed by pointer so that the state handle the verify call writes can
        // be read back and handed to CLOSE.
        var dataPointer = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
        Marshal.StructureToPtr(data, dataPointer, fDeleteOld: false);

        try
        {
            // A static readonly field cannot be passed by ref, hence the local copy.
            var policy = GenericVerifyV2;
            var code = WinVerifyTrust(IntPtr.Zero, ref policy, dataPointer);

            // Release the state the call may have allocated - Windows requires a matching CLOSE or the
            // state data is leaked for every file verified.
            data = Marshal.PtrToStructure<WinTrustData>(dataPointer);
            data.dwStateAction = StateActionClose;
            Marshal.StructureToPtr(data, dataPointer, fDeleteOld: false);
            // The CLOSE result is ignored; only the verify code is returned.
            WinVerifyTrust(IntPtr.Zero, ref policy, dataPointer);

            return code;
        }
        finally
        {
            Marshal.FreeCoTaskMem(file.pcwszFilePath);
            Marshal.FreeCoTaskMem(filePointer);
            Marshal.FreeCoTaskMem(dataPointer);
        }
    }

    /// <summary>
    /// Field order and sizes must match the native structure. The nint fields make cbStruct differ
    /// between 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, nint data);
}
