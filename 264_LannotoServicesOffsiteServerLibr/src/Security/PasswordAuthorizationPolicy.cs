/*
 * Carries the clear-text password of an accepted user name token into the service's security
 * context. PasswordAuthorizationPolicy is built with the user name and password. When evaluated,
 * it replaces the matching GenericIdentity in the context's Identities list with a
 * PasswordIdentity that also holds the password. It then sets that identity as the primary
 * identity and wraps it in a PasswordPrincipal as the context principal, so the password is
 * reachable through the primary identity's Password property.
 */
namespace Lannoto.Services.OffsiteServer.Library.Security
{
    using System;
    using System.Collections.Generic;
    using System.IdentityModel.Claims;
    using System.IdentityModel.Policy;
    using System.Security.Principal;

    /// <remarks>
    /// Custom implementation of IPrincipal that allows access to the user's password
    /// </remarks>
    public class PasswordPrincipal : IPrincipal
    {
        public PasswordPrincipal(IIdentity identity)
        {
            this.Identity = identity;
        }
        public bool IsInRole(string role)
        {
            // Allow access to all operations.
            return true;
        }
        public IIdentity Identity
        {
            get;
            private set;
        }
    }

    /// <remarks>
    /// Custom implementation of IIdentity that adds a Password property
    /// </remarks>
    public class PasswordIdentity : IIdentity
    {
        public PasswordIdentity(string name, string password, bool isAuthenticated, string authType)
        {
            this.Name = name;
            this.Password = password;
            this.IsAuthenticated = isAuthenticated;
            this.AuthenticationType = authType;
        }

        public string Name
        {
            get;
            private set;
        }

        public string Password
        {
            get;
            private set;
        }

        public string AuthenticationType
        {
            get;
            private set;
        }

        public bool IsAuthenticated
        {
            get;
            private set;
        }
    }

    /// <remarks>
    /// Authorization Policy that converts supporting token information in the message into a PasswordPrincipal and PasswordIdentity
    /// </remarks>
    public class PasswordAuthorizationPolicy : IAuthorizationPolicy
    {
        /// <summary>
        /// An empty user name is rejected with ArgumentNullException just like a null one; the
        /// password may be null or empty.
        /// </summary>
        public PasswordAuthorizationPolicy(string userName, string password)
        {
            if (string.IsNullOrEmpty(userName))
            {
                throw new ArgumentNullException("userName");
            }

            // Each policy instance gets a fresh GUID as its Id and the system claim set as its
            // issuer.
            this.Id = Guid.NewGuid().ToString();
            this.Issuer = ClaimSet.System;
            this.UserName = userName;
            this.Password = password;
        }

        /// <summary>
        /// Returning false tells the framework that evaluation is not finished, so it may call this
        /// policy again after other policies have added identities to the context. Returning true
        /// means the identity and principal have been replaced.
        /// </summary>
        public bool Evaluate(EvaluationContext evaluationContext, ref object state)
        {
            if (evaluationContext.Properties.Count == 0
                || !evaluationContext.Properties.ContainsKey("Identities")
                || evaluationContext.Properties["Identities"] == null)
            {
                return false;
            }

            List<IIdentity> iids = evaluationContext.Properties["Identities"] as List<IIdentity>;
            if (iids == null)
            {
                return false;
            }

            // Only a GenericIdentity is matched, and the name comparison ignores case; if several
            // match, Find returns the first one.
            IIdentity iid = iids.Find(identityMatch => identityMatch is GenericIdentity && string.Equals(identityMatch.Name, this.UserName, StringComparison.OrdinalIgnoreCase));

            if (iid == null)
            {
                return false;
            }

            // The new identity keeps the authenticated flag and authentication type of the
            // identity it replaces.
            var newIid = new PasswordIdentity(this.UserName, this.Password, iid.IsAuthenticated, iid.AuthenticationType);
            // The list is changed in place, so anything else holding the Identities property sees
            // the replacement; the new identity is added at the end of the list.
            iids.Remove(iid);
            iids.Add(newIid);

            evaluationContext.Properties["PrimaryIdentity"] = newIid;
            var principal = new PasswordPrincipal(newIid);
            evaluationContext.Properties["Principal"] = principal;

            return true;
        }

        public string Id
        {
            get;
            private set;
        }

        public ClaimSet Issuer
        {
            get;
            private set;
        }

        private string Password
        {
            get;
            set;
        }

        private string UserName
        {
            get;
            set;
        }
    }
}
