using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.Installers.Upgrade
{
    public static class Signature
    {
        /// <summary>
        /// Returns true only when the file's Authenticode signature verifies against its contents,
        /// its certificate chains to a trusted root and its thumbprint matches the expected one.
        /// </summary>
        public static bool IsValid(string signedFilePath, string thumbprint)
        {
            X509Certificate2 cert;
            try
            {
                if (!NativeMethods.VerifyFile(signedFilePath))
                {
                    return false;
                }

                cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(signedFilePath));
            }
            catch (Exception)
            {
                // A file with no signature or an unreadable one, or one that cannot be verified
                // where wintrust.dll does not exist, counts as invalid rather than throwing.
                return false;
            }

            // Revocation is checked online for every certificate but the root, waiting up to one
            // minute for lists. An untrusted root or a revoked certificate fails the chain; an
            // expired signer (a timestamped file stays valid after that) or revocation lists that
            // cannot be fetched do not.
            var chain = new X509Chain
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

            bool isChainValid = chain.Build(cert);

            if (!isChainValid)
            {
                return false;
            }

            // Thumbprints compare case-insensitively, so "ab12" matches "AB12".
            return thumbprint.Equals(cert.Thumbprint, StringComparison.OrdinalIgnoreCase);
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
