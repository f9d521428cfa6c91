/*
 * Finds or creates a self-signed 2048-bit RSA certificate for server authentication in the
 * LocalMachine personal store, matched by the subject "CN=" plus the name.
 * GetOrGenerateCertificate searches the store by subject and calls GenerateCertificate only when
 * nothing matches. GenerateCertificate builds the certificate with BouncyCastle, packs certificate
 * and private key into a PKCS#12 blob, and loads that into an X509Certificate2 with a persisted
 * machine key. The caller then adds it to the store. GetSubject forms the subject for both lookup
 * and generation, so the two agree.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Utils
{
    public static class CertificateGenerator
    {
        /// <summary>
        /// Object identifier string for SHA-256 with RSA, handed to Asn1SignatureFactory to sign
        /// the certificate with its own private key.
        /// </summary>
        private static readonly string SignatureAlgorithm = PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString();

        public static string GetSubject(string certificateName)
        {
            // Example: "backup" gives "CN=backup"; the store lookup compares certificate subjects
            // to this string with ==, so changing the format changes which stored certificates are
            // found.
            return "CN=" + certificateName;
        }

        /// <summary>
        /// Generates a self-signed <see cref="X509Certificate2"/> for server authentication
        /// </summary>
        /// <param name="certificateName">Name of the certificate</param>
        public static X509Certificate2 GenerateCertificate(string certificateName)
        {
            Tracer.Info("Generating certificate " + certificateName, typeof(CertificateGenerator));

            // CryptoApiRandomGenerator draws from the platform cryptographic random source;
            // SecureRandom wraps it for key generation.
            var randomGenerator = new CryptoApiRandomGenerator();
            var random = new SecureRandom(randomGenerator);

            var keyGenerationParameters = new KeyGenerationParameters(random, 2048);

            var keyPairGenerator = new RsaKeyPairGenerator();
            keyPairGenerator.Init(keyGenerationParameters);
            var subjectKeyPair = keyPairGenerator.GenerateKeyPair();

            var certificateGenerator = new X509V3CertificateGenerator();

            // The serial is a 120-bit probable prime drawn with System.Random; the same value is
            // repeated in the authority key identifier below.
            var serialNumber =
                BigInteger.ProbablePrime(120, new Random());

            var subjectDN = new X509Name(GetSubject(certificateName));
            // Issuer equals subject, which together with signing by the subject's own key makes
            // the certificate self-signed.
            var issuerDN = subjectDN;

            certificateGenerator.SetSerialNumber(serialNumber);
            certificateGenerator.SetSubjectDN(subjectDN);
            certificateGenerator.SetIssuerDN(issuerDN);
            // Validity runs from seven days before now to 100 years after now, both taken from
            // local time.
            certificateGenerator.SetNotAfter(DateTime.Now.AddYears(100));
            certificateGenerator.SetNotBefore(DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0)));
            certificateGenerator.SetPublicKey(subjectKeyPair.Public);

            // Non-critical authority key identifier built from the certificate's own public key,
            // issuer name and serial, matching the self-signed setup.
            certificateGenerator.AddExtension(
                X509Extensions.AuthorityKeyIdentifier.Id, false, new AuthorityKeyIdentifier(
                    SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(subjectKeyPair.Public),
                    new GeneralNames(new GeneralName(issuerDN)), serialNumber));
            // Extended key usage is limited to server authentication.
            certificateGenerator.AddExtension(
                X509Extensions.ExtendedKeyUsage.Id, false,
                new ExtendedKeyUsage(new[] { KeyPurposeID.IdKPServerAuth }));

            var signatureFactory = new Asn1SignatureFactory(SignatureAlgorithm, subjectKeyPair.Private);
            var certificate =
                certificateGenerator.Generate(signatureFactory);
            byte[] certificateBytes;
            using (var memoryStream = new MemoryStream())
            {
                // The PKCS#12 store holds the certificate and the private key under the same
                // alias, with the key's chain being just this certificate.
                var reGenStore = new Pkcs12StoreBuilder().Build();
                var certificateEntry = new X509CertificateEntry(certificate);
                reGenStore.SetCertificateEntry(certificateName, certificateEntry);
                reGenStore.SetKeyEntry(
                    certificateName, new AsymmetricKeyEntry(subjectKeyPair.Private),
                    new[] { certificateEntry });
                // Saved with an empty password, matching the "" given to the X509Certificate2
                // constructor below.
                reGenStore.Save(memoryStream, new char[] { }, new SecureRandom(new CryptoApiRandomGenerator()));
                // After Save the position equals the number of bytes written, so rewinding and
                // reading copies exactly the PKCS#12 data.
                certificateBytes = new byte[memoryStream.Position];
                memoryStream.Position = 0;
                memoryStream.Read(certificateBytes, 0, certificateBytes.Length);
            }

            // Exportable allows the private key to be exported again, MachineKeySet puts it in the
            // machine key container, and PersistKeySet keeps that key after the object is
            // disposed, so the copy added to the store stays usable.
            var x509Cert =
                new X509Certificate2(
                    certificateBytes, "",
                    X509KeyStorageFlags.Exportable | X509KeyStorageFlags.MachineKeySet |
                    X509KeyStorageFlags.PersistKeySet);

            Tracer.Info("Generated certificate " + certificateName + ":" + x509Cert.Thumbprint, typeof(CertificateGenerator));

            return x509Cert;
        }

        /// <summary>
        /// Yields the collection's items typed as X509Certificate2 so LINQ operators can be applied
        /// to a store's certificates.
        /// </summary>
        public static IEnumerable<X509Certificate2> AsEnumerable(this X509Certificate2Collection certificates)
        {
            foreach (var cert in certificates)
            {
                yield return cert;
            }
        }

        /// <summary>
        /// Gets a certificate from the local machine store and generates one if there is none
        /// </summary>
        /// <param name="certificateName">Name of the certificate</param>
        /// <returns>A certificate for use</returns>
        public static X509Certificate2 GetOrGenerateCertificate(string certificateName)
        {
            var certSubject = GetSubject(certificateName);

            // Needs rights to the LocalMachine\My store; MaxAllowed opens with the highest access
            // the caller has, and Add fails without write access. Mono opens a store read-only
            // unless ReadWrite is asked for too (Windows then still opens with MaxAllowed).
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadWrite | OpenFlags.MaxAllowed);

                // The second OrderBy re-sorts the whole sequence by thumbprint, keeping the
                // expiration ordering only among equal thumbprints, so FirstOrDefault returns the
                // matching certificate whose thumbprint sorts first.
                var certsOfType = store.Certificates.AsEnumerable().Where(cert => cert.Subject == certSubject).OrderByDescending(cert => cert.GetExpirationDateString()).OrderBy(cert=>cert.Thumbprint);
                var certFromStore = certsOfType.FirstOrDefault();

                if (certFromStore != null)
                {
                    Tracer.Info($"Found certificate {certificateName}:{certFromStore.Thumbprint}", typeof(CertificateGenerator));
                }
                else
                {
                    // Only reached when no certificate has the subject; the Add needs write
                    // access, as described in the comment above.
                    certFromStore = GenerateCertificate(certificateName);
                    Tracer.Info($"Adding certificate {certificateName} to store", typeof(CertificateGenerator));
                    store.Add(certFromStore);
                }

                store.Close();

                return certFromStore;
            }
        }

        /// <summary>
        /// Logs friendly name, hash, subject, serial, thumbprint and expiry of every certificate in
        /// LocalMachine\My at debug level; the store is opened without ReadWrite since nothing is
        /// written.
        /// </summary>
        public static void TraceCertificates()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.MaxAllowed);

                var certEnumerator = store.Certificates.GetEnumerator();
                while (certEnumerator.MoveNext())
                {
                    var cert = certEnumerator.Current;
                    var nameValuePair = new Dictionary<string, object>
                                    {
                                        { "FriendlyName", cert.FriendlyName },
                                        { "Hash", cert.GetCertHashString() },
                                        { "Subject", cert.Subject },
                                        { "SerialNumber", cert.GetSerialNumberString() },
                                        { "Thumbprint", cert.Thumbprint },
                                        { "ExpirationDate", cert.GetExpirationDateString() }
                                    };
                    Tracer.Debug("Certificate " + cert.FriendlyName, nameValuePair, typeof(CertificateGenerator), "TraceCertificates");
                }

                store.Close();
            }
        }
    }
}
