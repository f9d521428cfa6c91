using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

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
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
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

        static X509Certificate2 Create(string name)
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var alternativeNames = new SubjectAlternativeNameBuilder();
                alternativeNames.AddDnsName(Environment.MachineName);
                alternativeNames.AddDnsName("localhost");
                request.CertificateExtensions.Add(alternativeNames.Build());
                request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, false));
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
                using (X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(10)))
                {
                    // Re-imported so that the private key is kept with the stored certificate.
                    return new X509Certificate2(created.Export(X509ContentType.Pfx), (string)null,
                        X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                }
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
