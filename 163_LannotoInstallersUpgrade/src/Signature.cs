using System;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.Installers.Upgrade
{
    public static class Signature
    {
        /// <summary>
        /// Returns false if the file has no Authenticode signature or the chain fails to build.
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
    }
}
