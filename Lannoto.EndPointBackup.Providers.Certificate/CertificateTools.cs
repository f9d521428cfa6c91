using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Lannoto.EndPointBackup.Providers.Certificate
{
    /// <summary>
    /// Self-signed certificates for the product's HTTPS and WCF endpoints, kept in the machine's
    /// personal store (LocalMachine\My) under the subject "CN=name".
    /// </summary>
    public static class CertificateTools
    {
        /// <summary>
        /// Returns the certificate of that name, creating it when there is none (or when
        /// forceRecreate is set), and binds it to the HTTPS port when one is given.
        /// </summary>
        public static X509Certificate2 Install(string name, string port = null, bool forceRecreate = false)
        {
            X509Certificate2 certificate = forceRecreate ? null : CertifcateExists(name);
            if (certificate == null)
            {
                certificate = Create(name);
                using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.RemoveRange(store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + name, false));
                    store.Add(certificate);
                }
            }
            if (!string.IsNullOrEmpty(port))
            {
                BindToPort(certificate, port);
            }
            return certificate;
        }

        /// <summary>
        /// The stored certificate of that name that is valid now and has its private key; the one
        /// that expires last when there are several, null when there is none.
        /// </summary>
        public static X509Certificate2 CertifcateExists(string name)
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, "CN=" + name, false).Cast<X509Certificate2>()
                    .Where(c => c.HasPrivateKey && c.NotBefore <= DateTime.Now && c.NotAfter > DateTime.Now)
                    .OrderByDescending(c => c.NotAfter)
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// A user's certificate from a PFX file.
        /// </summary>
        public static X509Certificate2 LoadCertificate(string path, string password)
        {
            return new X509Certificate2(path, password, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        }

        /// <summary>
        /// Made with BouncyCastle, as the physical backup's certificates are: Mono has no
        /// CertificateRequest.
        /// </summary>
        static X509Certificate2 Create(string name)
        {
            var random = new SecureRandom();
            var keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            // Mono's https listener resets every handshake with a key whose private exponent is a byte
            // shorter than the modulus, or whose CRT exponents or coefficient are a byte shorter than
            // a prime, so such a key is drawn again (as 291's CertificateGenerator does).
            AsymmetricCipherKeyPair keys;
            RsaPrivateCrtKeyParameters key;
            do
            {
                keys = keyGenerator.GenerateKeyPair();
                key = (RsaPrivateCrtKeyParameters)keys.Private;
            }
            while (key.Exponent.BitLength <= 2040 || key.DP.BitLength <= 1016 || key.DQ.BitLength <= 1016 || key.QInv.BitLength <= 1016);

            var subject = new X509Name("CN=" + name);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            generator.SetIssuerDN(subject);
            generator.SetSubjectDN(subject);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            generator.SetPublicKey(keys.Public);
            generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new[]
            {
                new GeneralName(GeneralName.DnsName, Environment.MachineName), new GeneralName(GeneralName.DnsName, "localhost")
            }));
            generator.AddExtension(X509Extensions.KeyUsage, false, new KeyUsage(KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment));
            generator.AddExtension(X509Extensions.ExtendedKeyUsage, false, new ExtendedKeyUsage(KeyPurposeID.id_kp_serverAuth));
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            var pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry(name, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (var pfx = new MemoryStream())
            {
                pkcs12.Save(pfx, new char[0], random);
                // Imported so that the private key is kept with the stored certificate.
                return new X509Certificate2(pfx.ToArray(), string.Empty,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            }
        }

        /// <summary>
        /// On Windows the HTTP server takes the certificate from its port binding (netsh); Mono's
        /// HttpListener reads "port.cer" and "port.pvk" from ~/.mono/httplistener.
        /// </summary>
        static void BindToPort(X509Certificate2 certificate, string port)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Netsh($"http delete sslcert ipport=0.0.0.0:{port}");
                Netsh($"http add sslcert ipport=0.0.0.0:{port} certhash={certificate.Thumbprint} appid={{{Guid.NewGuid()}}}");
                return;
            }
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, port + ".cer"), certificate.Export(X509ContentType.Cert));
            using (var rsa = new RSACryptoServiceProvider())
            using (var pvk = new BinaryWriter(File.Create(Path.Combine(folder, port + ".pvk"))))
            {
                rsa.ImportParameters(certificate.GetRSAPrivateKey().ExportParameters(true));
                byte[] keyBlob = rsa.ExportCspBlob(true);
                // PVK header: magic, reserved, key type (exchange), not encrypted, no salt, key length.
                foreach (uint field in new uint[] { 0xb0b5f11e, 0, 1, 0, 0, (uint)keyBlob.Length })
                {
                    pvk.Write(field);
                }
                pvk.Write(keyBlob);
            }
        }

        static void Netsh(string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo("netsh", arguments) { CreateNoWindow = true, UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }
    }
}
