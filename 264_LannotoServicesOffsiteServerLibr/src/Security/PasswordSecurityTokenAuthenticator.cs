/*
 * Extends the custom user name authenticator so that each accepted user name token also yields a
 * PasswordAuthorizationPolicy carrying its password.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IdentityModel.Policy;
using System.IdentityModel.Selectors;

namespace Lannoto.Services.OffsiteServer.Library.Security
{
    internal class PasswordSecurityTokenAuthenticator : CustomUserNameSecurityTokenAuthenticator
    {
        public PasswordSecurityTokenAuthenticator(UserNamePasswordValidator validator)
            : base(validator)
        {
        }

        protected override ReadOnlyCollection<IAuthorizationPolicy> ValidateUserNamePasswordCore(string userName, string password)
        {
            // The base call runs the validator first and throws if the pair is rejected. The
            // password policy is therefore added only for accepted credentials, after the base
            // policies.
            List<IAuthorizationPolicy> policies = new List<IAuthorizationPolicy>(base.ValidateUserNamePasswordCore(userName, password))
            {
                new PasswordAuthorizationPolicy(userName, password)
            };

            return policies.AsReadOnly();
        }
    }
}
