using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.Base.Security
{
    public static partial class CertificateGenerator
    {
        /// <summary>
        /// Binds the certificate that an https listener on this port serves with: the one in the
        /// machine's "My" store with the given thumbprint, or else the channel's own certificate.
        /// On Windows HTTP.SYS takes the binding (netsh http add sslcert); under Mono the
        /// HttpListener reads the certificate and its private key from
        /// ~/.mono/httplistener/&lt;port&gt;.cer and .pvk, which are written here.
        /// </summary>
        public static void ConfigureCertificate(string portNumber, Names name, string thumbprint = null)
        {
            var certificate = FindByThumbprint(thumbprint) ?? GetCertificate(name, isServerCertificate: true);
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                RunNetsh($"http delete sslcert ipport=0.0.0.0:{portNumber}");
                RunNetsh($"http add sslcert ipport=0.0.0.0:{portNumber} certhash={certificate.Thumbprint} appid={{{Guid.NewGuid()}}}");
                return;
            }

            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, portNumber + ".cer"), certificate.Export(X509ContentType.Cert));
            File.WriteAllBytes(Path.Combine(folder, portNumber + ".pvk"), ToPvk(certificate));
        }

        private static X509Certificate2 FindByThumbprint(string thumbprint)
        {
            if (string.IsNullOrWhiteSpace(thumbprint))
            {
                return null;
            }
            using (var store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint.Replace(" ", ""), false)
                    .Cast<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey);
            }
        }

        private static void RunNetsh(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, CreateNoWindow = true }))
            {
                process?.WaitForExit();
            }
        }

        /// <summary>
        /// The private key in the PVK file form (unencrypted): the PVK header, then the key's
        /// CryptoAPI PRIVATEKEYBLOB.
        /// </summary>
        private static byte[] ToPvk(X509Certificate2 certificate)
        {
            byte[] blob;
            using (var csp = new RSACryptoServiceProvider())
            {
                csp.ImportParameters(certificate.GetRSAPrivateKey().ExportParameters(true));
                blob = csp.ExportCspBlob(true);
            }
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(0xB0B5F11Eu); // magic
                writer.Write(0u);          // reserved
                writer.Write(1u);          // key type: key exchange
                writer.Write(0u);          // not encrypted
                writer.Write(0u);          // salt length
                writer.Write((uint)blob.Length);
                writer.Write(blob);
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
