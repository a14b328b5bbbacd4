using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace FilesLock.Core;

/// <summary>
/// Reads and verifies the signature a program carries inside itself.
/// </summary>
public static class CodeSignature
{
    /// <summary>
    /// Reads the certificate the file's signature carries and asks Windows whether that signature verifies.
    /// </summary>
    public static SignatureStatus Check(string path)
    {
        // Unlike Authenticode.Inspect, a missing file is reported as unsigned rather than thrown.
        if (!File.Exists(path))
            return SignatureStatus.Unsigned("The file was not found.");

        string? subject = null, thumbprint = null;
        try
        {
            // The certificate travels inside the signature rather than sitting beside it, which is the whole
            // point of signing rather than publishing a detached thumbprint.
            using var certificate = X509CertificateLoader.LoadCertificate(
                X509Certificate.CreateFromSignedFile(path).GetRawCertData());
            subject = certificate.Subject;
            thumbprint = certificate.Thumbprint;
        }
        catch (Exception error) when (error is System.Security.Cryptography.CryptographicException
                                      or IOException or UnauthorizedAccessException)
        {
            // Any failure to read a certificate counts as unsigned, and trust verification is not
            // attempted.
            return SignatureStatus.Unsigned("The file carries no embedded signature.");
        }

        // Reached only once a certificate was read, so every status from here has IsSigned true.
        var verdict = VerifyTrust(path);

        return new SignatureStatus(
            IsSigned: true,
            IsTrusted: verdict == 0,
            Subject: subject,
            Thumbprint: thumbprint,
            Problem: verdict == 0 ? null : DescribeTrustFailure(verdict));
    }

    /// <summary>
    /// Whether the program is genuinely ours: a good signature AND the certificate behind it is exactly the
    /// one expected.
    /// </summary>
    /// <remarks>
    /// Both halves are needed and neither is sufficient alone. A valid signature from someone else's
    /// certificate verifies cleanly - so trust without the thumbprint check would accept ANY mark. A
    /// matching thumbprint with a broken signature is just a claim the genuine mark has been copied. The
    /// combination is what says: signed by the certificate we issued, and unchanged since.
    /// </remarks>
    public static bool IsOurs(string path, string? expectedThumbprint)
    {
        // With no expected thumbprint, nothing can match.
        if (string.IsNullOrWhiteSpace(expectedThumbprint)) return false;
        var status = Check(path);
        // Spaces are stripped from the expected value only, and case is ignored, so "ab 12 cd"
        // matches "AB12CD".
        return status.IsGood
               && string.Equals(status.Thumbprint, expectedThumbprint.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Asks Windows, on the real chain-of-trust machinery, whether the signature is intact and rooted in a
    /// certificate the machine trusts. Not 0 means no.
    /// </summary>
    private static int VerifyTrust(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = Marshal.StringToCoTaskMemUni(path),
        };

        var fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);

        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
            dwUIChoice = WTD_UI_NONE,                  // never prompt - the caller decides what to do
            fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
            dwUnionChoice = WTD_CHOICE_FILE,
            pFile = fileInfoPtr,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL, // offline: never reach out for revocation
        };

        // Copied because a static readonly field cannot be passed by ref.
        var actionVerify = ActionGenericVerifyV2;

        try
        {
            // data is passed by ref, so the state handle written by the verify call is still in it
            // for the CLOSE call below.
            var code = WinVerifyTrust(IntPtr.Zero, ref actionVerify, ref data);

            // Release the state Windows allocated for the verification. Verifying and not closing leaks a
            // handle per file, which matters when checking a whole folder.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(IntPtr.Zero, ref actionVerify, ref data);

            return code;
        }
        catch (DllNotFoundException)
        {
            // Not Windows. Report a failure code rather than throwing, because a caller checking many files
            // must not have one missing API kill the scan.
            return unchecked((int)0x80004005); // E_FAIL
        }
        finally
        {
            // Only the path string and the file info block are unmanaged; data itself is a managed
            // struct.
            Marshal.FreeCoTaskMem(fileInfo.pcwszFilePath);
            Marshal.FreeCoTaskMem(fileInfoPtr);
        }
    }

    /// <summary>
    /// Compared as uint so that the hex literals above 0x7FFFFFFF match. An unlisted code is shown
    /// as 8 hex digits; the E_FAIL returned above reads "(0x80004005)".
    /// </summary>
    private static string DescribeTrustFailure(int code) => unchecked((uint)code) switch
    {
        0x800B0100 => "The file is not signed.",
        0x800B0101 => "The signing certificate had expired.",
        0x800B0109 => "The signature chains to a certificate this computer does not trust.",
        0x80096010 => "The file has been altered since it was signed.",
        0x800B010C => "The signing certificate was revoked.",
        _ => $"Windows rejected the signature (0x{code:X8}).",
    };

    // ---- WinVerifyTrust ---------------------------------------------------------------

    private static readonly Guid ActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000; // revocation checks use cached data only

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref WINTRUST_DATA data);

    /// <summary>
    /// Field order and sizes must match the native structure; nint keeps the pointers the width of
    /// the process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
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
}
