using System;
using System.IO;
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
using AsnEncodable = Org.BouncyCastle.Asn1.Asn1Encodable;
using AsnSequence = Org.BouncyCastle.Asn1.DerSequence;

namespace Lannoto.Store.AosV7.Wcf.Security
{
	public static class CertificateGenerator
	{
		private static readonly string SignatureAlgorithm = PkcsObjectIdentifiers.Sha256WithRsaEncryption.ToString();

		public static X509Certificate2 GenerateCertificate(string certificateName)
		{
			var kpg = new RsaKeyPairGenerator();
			kpg.Init(new KeyGenerationParameters(new SecureRandom(new CryptoApiRandomGenerator()), 2048));
			var keyPair = kpg.GenerateKeyPair();

			var certGenerator = new X509V3CertificateGenerator();
			var serialNumber = BigInteger.ProbablePrime(120, new SecureRandom(new CryptoApiRandomGenerator()));
			var dn = new X509Name($"CN={certificateName}");

			certGenerator.SetSerialNumber(serialNumber);
			certGenerator.SetSubjectDN(dn);
			certGenerator.SetIssuerDN(dn);
			certGenerator.SetNotAfter(DateTime.Now.AddYears(100));
			certGenerator.SetNotBefore(DateTime.Now.Subtract(new TimeSpan(7, 0, 0, 0)));
			certGenerator.SetPublicKey(keyPair.Public);

			certGenerator.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false, new AuthorityKeyIdentifier(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(keyPair.Public), new GeneralNames(new GeneralName(dn)), serialNumber));
			certGenerator.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new ExtendedKeyUsage(new[] { KeyPurposeID.IdKPServerAuth }));
			
			var signatureFactory = new Asn1SignatureFactory(SignatureAlgorithm, keyPair.Private);
			var bouncyCert = certGenerator.Generate(signatureFactory);

			byte[] certData;

			using (var pfxMemoryStream = new MemoryStream())
			{
				var pkcs12Store = new Pkcs12StoreBuilder().Build();
				var certEntry = new X509CertificateEntry(bouncyCert);
				
				pkcs12Store.SetCertificateEntry(certificateName, certEntry);

				// Note will an exception will be thrown here if you use the default algorithm supplied by Pkcs12Store.Save -- it will throw:
				// InvalidOperationExceptionPermitted key algorithms are RSA and DH.Parameter name: keystorePermitted key algorithms are RSA and DH.Parameter name: keystore
				pkcs12Store.SetKeyEntry(certificateName, new AsymmetricKeyEntry(keyPair.Private), new[] { certEntry });
				pkcs12Store.Save(pfxMemoryStream, new char[] { }, new SecureRandom(new CryptoApiRandomGenerator()));

				certData = new byte[pfxMemoryStream.Position];
				pfxMemoryStream.Position = 0;
				pfxMemoryStream.Read(certData, 0, certData.Length);
			}

			return new X509Certificate2(certData, "");
		} 
	}
}
