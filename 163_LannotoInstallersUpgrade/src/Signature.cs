using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.Installers.Upgrade
{
    public static class Signature
    {
        /// <summary>
        /// Returns false if the file has no Authenticode signature, the signature does not verify
        /// against the file's contents (or cannot be verified, as where wintrust.dll does not exist),
        /// or the chain fails to build.
        /// Revocation is checked online for every certificate except the root, waiting up to one
        /// minute. An untrusted root or a revoked certificate fails the chain; an expired signer (a
        /// timestamped file stays valid after that) or revocation lists that cannot be fetched do
        /// not. The thumbprint must match as well.
        /// </summary>
        public static bool IsValid(string signedFilePath, string thumbprint)
        {
            X509Certificate2 x509Certificate;

            try
            {
                if (!NativeMethods.VerifyFile(signedFilePath))
                {
                    return false;
                }

                x509Certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(signedFilePath));
            }
            catch (Exception)
            {
                return false;
            }

            var x509Chain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationFlag = X509RevocationFlag.ExcludeRoot,
                    RevocationMode = X509RevocationMode.Online,
                    UrlRetrievalTimeout = new TimeSpan(0, 1, 0),
                    VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid | X509VerificationFlags.IgnoreCtlNotTimeValid |
                        X509VerificationFlags.IgnoreEndRevocationUnknown | X509VerificationFlags.IgnoreCtlSignerRevocationUnknown |
                        X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown | X509VerificationFlags.IgnoreRootRevocationUnknown
                }
            };

            if (x509Chain.Build(x509Certificate))
            {
                return thumbprint.Equals(x509Certificate.Thumbprint, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        private static class NativeMethods
        {
            // WINTRUST_ACTION_GENERIC_VERIFY_V2
            private static Guid genericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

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

            [DllImport("wintrust.dll")]
            private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WinTrustData pWVTData);

            /// <summary>
            /// True only when the file's Authenticode signature verifies against the file's contents
            /// (zero from WinVerifyTrust). Revocation is left to the chain check in IsValid. Throws
            /// DllNotFoundException where wintrust.dll does not exist (off Windows).
            /// </summary>
            public static unsafe bool VerifyFile(string filePath)
            {
                fixed (char* path = filePath)
                {
                    var file = new WinTrustFileInfo { cbStruct = (uint)sizeof(WinTrustFileInfo), pcwszFilePath = (IntPtr)path };
                    var data = new WinTrustData
                    {
                        cbStruct = (uint)sizeof(WinTrustData),
                        dwUIChoice = 2, // WTD_UI_NONE
                        fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                        dwUnionChoice = 1, // WTD_CHOICE_FILE
                        pFile = (IntPtr)(&file)
                    };

                    return WinVerifyTrust(IntPtr.Zero, ref genericVerifyV2, ref data) == 0;
                }
            }
        }
    }
}
