using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;

namespace Lannoto.EndPointBackup.Plugins.Manager.Main
{
    /// <summary>
    /// Accepts a client certificate only when its subject is CN=name and it is valid now. Agents
    /// present the self-signed certificate that CertificateTools.Install creates under that name.
    /// </summary>
    public class CertificateValidator : X509CertificateValidator
    {
        private readonly string subjectName;

        public CertificateValidator(string name)
        {
            subjectName = "CN=" + name;
        }

        public override void Validate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                throw new ArgumentNullException(nameof(certificate));
            }

            if (certificate.Subject != subjectName || certificate.NotBefore > DateTime.Now || certificate.NotAfter <= DateTime.Now)
            {
                throw new SecurityTokenValidationException($"Certificate {certificate.Subject} is not a valid agent certificate");
            }
        }
    }
}
