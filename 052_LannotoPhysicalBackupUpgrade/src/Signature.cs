using System;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.PhysicalBackup.Upgrade
{
    /// <summary>
    /// Valid only when the certificate chain builds with online revocation checks and the signer
    /// thumbprint matches, ignoring case.
    /// </summary>
    public static class Signature
    {
        public static bool IsValid(string signedFilePath, string thumbprint)
        {           
            X509Certificate2 certificate;
            try
            {
                // Throws if the file has no Authenticode signature; that case is reported as
                // invalid.
                certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(signedFilePath));
            }
            catch (Exception)
            {
                return false;
            }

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

            // An untrusted root or a revoked certificate fails the chain; an expired signer (a
            // timestamped file stays valid after that) or revocation lists that cannot be fetched
            // do not.
            var chainIsValid = chain.Build(certificate);
            // A null thumbprint throws here rather than returning false.
            return chainIsValid && thumbprint.Equals(certificate.Thumbprint, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
