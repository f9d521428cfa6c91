/*
 * Supplies token authenticators for a service. User name tokens get a
 * PasswordSecurityTokenAuthenticator built around the configured custom validator, and every other
 * token type is left to the base manager.
 */
using System.Diagnostics;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel.Security;

namespace Lannoto.Services.OffsiteServer.Library.Security
{
    public class PasswordSecurityTokenManager : ServiceCredentialsSecurityTokenManager
    {
        public PasswordSecurityTokenManager(PasswordServiceCredentials credentials)
            : base(credentials)
        {
        }

        public override SecurityTokenAuthenticator CreateSecurityTokenAuthenticator(SecurityTokenRequirement tokenRequirement, out SecurityTokenResolver outOfBandTokenResolver)
        {
            // Only user name tokens are handled here, and no out-of-band token resolver is
            // supplied for them.
            if (tokenRequirement.TokenType == SecurityTokenTypes.UserName)
            {
                // Override the CustomUserNamePasswordValidator in case the user validator in ServiceCredentials is not initialized
                // for some reason.
                outOfBandTokenResolver = null;
                var validator = this.ServiceCredentials.UserNameAuthentication.CustomUserNamePasswordValidator;
                // A missing validator is only traced as a warning; the authenticator is still
                // created and given the null value.
                if (validator == null)
                {
                    Trace.TraceWarning("NoCustomUserNamePasswordValidatorConfigured");
                }

                return new PasswordSecurityTokenAuthenticator(validator);
            }

            return base.CreateSecurityTokenAuthenticator(tokenRequirement, out outOfBandTokenResolver);
        }
    }
}
