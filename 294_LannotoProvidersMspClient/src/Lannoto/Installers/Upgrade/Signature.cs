using System;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.Installers.Upgrade
{
    public static class Signature
    {
        /// <summary>
        /// Returns true only when the Authenticode certificate of the file chains to a trusted root
        /// and its thumbprint matches the expected one.
        /// </summary>
        public static bool IsValid(string signedFilePath, string thumbprint)
        {
            X509Certificate2 cert;
            try
            {
                cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(signedFilePath));
            }
            catch (Exception)
            {
                // A file with no signature or an unreadable one counts as invalid rather than
                // throwing.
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
    }
}
