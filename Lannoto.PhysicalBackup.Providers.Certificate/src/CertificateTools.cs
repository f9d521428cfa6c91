using System;
using System.Diagnostics;
using System.IO;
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

namespace Lannoto.PhysicalBackup.Providers.Certificate
{
    /// <summary>
    /// The web server's HTTPS certificate: a self-signed one, bound to the port. On Windows the
    /// binding is http.sys's (netsh); under Mono it is the certificate and key files its
    /// HttpListener reads for the port.
    /// </summary>
    public static class CertificateTools
    {
        private static readonly bool IsWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        private static string MonoCertificateFile(string port, string extension) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "httplistener", port + extension);

        public static bool HasSslBind(string port)
        {
            if (!IsWindows)
            {
                return File.Exists(MonoCertificateFile(port, ".cer")) && File.Exists(MonoCertificateFile(port, ".pvk"));
            }

            return RunNetsh($"http show sslcert ipport=0.0.0.0:{port}").Contains("0.0.0.0:" + port);
        }

        /// <summary>
        /// Makes a self-signed certificate for subjectName, valid for ten years, and binds it to
        /// the port.
        /// </summary>
        public static void Install(string port, string subjectName)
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

            var name = new X509Name("CN=" + subjectName);
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            generator.SetIssuerDN(name);
            generator.SetSubjectDN(name);
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            generator.SetNotAfter(DateTime.UtcNow.AddYears(10));
            generator.SetPublicKey(keys.Public);
            Org.BouncyCastle.X509.X509Certificate certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            if (!IsWindows)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(MonoCertificateFile(port, ".cer")));
                File.WriteAllBytes(MonoCertificateFile(port, ".cer"), certificate.GetEncoded());
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaPrivateCrtKeyParameters)keys.Private));
                    File.WriteAllBytes(MonoCertificateFile(port, ".pvk"), ToPvk(rsa.ExportCspBlob(true)));
                }
                return;
            }

            var pkcs12 = new Pkcs12StoreBuilder().Build();
            pkcs12.SetKeyEntry(subjectName, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            using (var pfx = new MemoryStream())
            {
                pkcs12.Save(pfx, new char[0], random);
                var persisted = new X509Certificate2(pfx.ToArray(), string.Empty, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                store.Add(persisted);
                store.Close();
                RunNetsh($"http add sslcert ipport=0.0.0.0:{port} certhash={persisted.Thumbprint} appid={{{Guid.NewGuid()}}}");
            }
        }

        /// <summary>
        /// An unencrypted PVK file: its header, then the key's PRIVATEKEYBLOB.
        /// </summary>
        private static byte[] ToPvk(byte[] privateKeyBlob)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(0xb0b5f11eu); // magic
                writer.Write(0u);          // reserved
                writer.Write(1u);          // key type: key exchange
                writer.Write(0u);          // not encrypted
                writer.Write(0u);          // salt length
                writer.Write((uint)privateKeyBlob.Length);
                writer.Write(privateKeyBlob);
                return stream.ToArray();
            }
        }

        private static string RunNetsh(string arguments)
        {
            var startInfo = new ProcessStartInfo("netsh", arguments) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
