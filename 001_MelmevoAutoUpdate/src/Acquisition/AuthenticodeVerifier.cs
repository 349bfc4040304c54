/*
 * Checks the Authenticode signature of a downloaded installer. On Windows it asks WinVerifyTrust
 * (the generic verify action, no UI, no revocation lookup) and reads the signer from the file's
 * certificate. Elsewhere there is no Authenticode trust check, so the answer is "not valid" with
 * the reason: an installer is never taken unverified.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Melmevo.AutoUpdate.Acquisition;

/// <summary>Authenticode check of a signed file.</summary>
public sealed class AuthenticodeVerifier
{
    public AuthenticodeVerificationResult Verify(FileInfo file)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new AuthenticodeVerificationResult(false, null, null,
                "Authenticode signatures can only be verified on Windows.");
        }

        var status = WinVerifyTrustFile(file.FullName);
        if (status != 0)
        {
            return new AuthenticodeVerificationResult(false, null, null,
                $"WinVerifyTrust rejected the file (0x{status:X8}).");
        }

#pragma warning disable SYSLIB0057 // X509CertificateLoader cannot read the signer out of a signed file
        using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(file.FullName));
#pragma warning restore SYSLIB0057
        return new AuthenticodeVerificationResult(true, certificate.Subject,
            certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false), null);
    }

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private static int WinVerifyTrustFile(string path)
    {
        var pathPtr = Marshal.StringToHGlobalUni(path);
        var fileInfo = new WinTrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            pcwszFilePath = pathPtr,
        };
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,          // WTD_UI_NONE
                fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                dwUnionChoice = 1,       // WTD_CHOICE_FILE
                pFile = fileInfoPtr,
                dwStateAction = 0,       // WTD_STATEACTION_IGNORE
            };
            var action = GenericVerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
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
}
