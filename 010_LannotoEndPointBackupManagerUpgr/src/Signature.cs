using System;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.EndPointBackup.Manager.Upgrade
{
	public static class Signature
	{
		public static bool IsValid(string signedFilePath, string thumbprint)
		{
			X509Certificate2 certificate;
			try
			{
				// Throws for an unsigned file, which is reported as invalid rather than passed on.
				var cert = X509Certificate.CreateFromSignedFile(signedFilePath);
				certificate = new X509Certificate2(cert);
			}
			catch (Exception)
			{
				return false;
			}

			// Revocation is checked online for every certificate except the root, with up to one
			// minute to fetch revocation data. An untrusted root or a revoked certificate fails the
			// chain; an expired signer (a timestamped file stays valid after that) or revocation
			// data that cannot be fetched do not.
			X509Chain chain = new X509Chain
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

			if (!chain.Build(certificate))
			{
				return false;
			}

			// Thumbprints are compared ignoring case, so upper or lower case hex input both match.
			return thumbprint.Equals(certificate.Thumbprint, StringComparison.InvariantCultureIgnoreCase);
		}
	}
}
