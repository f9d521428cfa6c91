/*
 * Checks that a signed file's signing certificate builds a chain under the given policy and
 * carries the expected thumbprint.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.Installers.Upgrade
{
    public static class Signature
    {
        public static bool IsValid(string signedFilePath, string thumbprint)
        {
            X509Certificate2 x509Certificate;

            try
            {
                // CreateFromSignedFile throws when the file is missing or has no signature, and
                // both cases return false.
                x509Certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(signedFilePath));
            }
            catch (Exception)
            {
                return false;
            }

            // Revocation is checked online for every certificate except the root, allowing up to
            // one minute for URL retrieval.
            var x509Chain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationFlag = X509RevocationFlag.ExcludeRoot,
                    RevocationMode = X509RevocationMode.Online,
                    UrlRetrievalTimeout = new TimeSpan(0, 1, 0),
                    VerificationFlags = X509VerificationFlags.AllFlags
                }
            };

            if (x509Chain.Build(x509Certificate))
            {
                // The thumbprint is read only after Build succeeds, and it is compared without
                // regard to case, so upper- or lowercase hex both match.
                return thumbprint.Equals(x509Certificate.Thumbprint, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }
    }
}
