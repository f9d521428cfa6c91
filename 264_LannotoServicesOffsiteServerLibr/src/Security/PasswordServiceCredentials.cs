/*
 * Service credentials that switch in PasswordSecurityTokenManager, but only when user name
 * validation is set to Custom mode.
 */
using System.Diagnostics;
using System.IdentityModel.Selectors;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

namespace Lannoto.Services.OffsiteServer.Library.Security
{
    public class PasswordServiceCredentials : ServiceCredentials
    {
        public PasswordServiceCredentials()
            : base()
        {
        }

        private PasswordServiceCredentials(PasswordServiceCredentials clone)
            : base(clone)
        {
        }

        /// <summary>
        /// The framework clones service credentials. This override keeps the clone a
        /// PasswordServiceCredentials, so the copy still creates the custom token manager.
        /// </summary>
        protected override ServiceCredentials CloneCore()
        {
            return new PasswordServiceCredentials(this);
        }

        public override SecurityTokenManager CreateSecurityTokenManager()
        {
            if (this.UserNameAuthentication.UserNamePasswordValidationMode == UserNamePasswordValidationMode.Custom)
            {
                return new PasswordSecurityTokenManager(this);
            }

            // In any other mode a warning is traced and the standard token manager is used, so no
            // PasswordAuthorizationPolicy is added.
            Trace.TraceWarning("CustomUserNamePasswordValidationNotEnabled");
            return base.CreateSecurityTokenManager();
        }
    }
}
