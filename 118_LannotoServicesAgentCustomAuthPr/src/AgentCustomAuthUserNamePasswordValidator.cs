/*
 * Checks the user name and password that WCF passes in from each client message. The agent's own
 * user name is accepted only with a password equal to the session token read from disk. Any other
 * name is treated as a Windows account and must authenticate as a local administrator through
 * serviceCredentialManagement. Every rejection is a FaultException carrying a ProxyException
 * message.
 */
using System;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Services.Agent.CustomAuth.Proxy
{
    public class AgentCustomAuthUserNamePasswordValidator : UserNamePasswordValidator
    {
        private readonly IServiceCredentialManagement serviceCredentialManagement;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly ILogProvider logProvider;

        public AgentCustomAuthUserNamePasswordValidator(IServiceCredentialManagement serviceCredentialManagement, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
        {
            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException("profileFolderProvider");
            }
            this.serviceCredentialManagement = serviceCredentialManagement;
            this.profileFolderProvider = profileFolderProvider;
            this.logProvider = logProvider;
        }

        public override void Validate(string userName, string password)
        {
            // Either value being null throws ArgumentNullException before any credential store is
            // consulted.
            if (userName == null || password == null)
            {
                throw new ArgumentNullException();
            }

            if (!userName.Equals(AgentCustomAuthConnectionDetails.AgentUsername))
            {
                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Authenticating as a Windows User: " + userName);
                
                // Example: "SERVER\admin" splits into two parts, so user admin is checked against
                // domain SERVER. "admin" alone uses Environment.MachineName. "a\b\c" has three
                // parts, giving user b with the machine name as the domain.
                var usernameSplit = userName.Split('\\');

                var authenticateLocalAdminUsingWindowsCredentialsResponse = serviceCredentialManagement.AuthenticateLocalAdminUsingWindowsCredentials(
                    usernameSplit.Length > 1 ? usernameSplit[1] : usernameSplit[0],
                    password,
                    usernameSplit.Count() == 2 ? usernameSplit[0] : Environment.MachineName
                    );

                var failedHostConnectionReason = authenticateLocalAdminUsingWindowsCredentialsResponse.FailedHostConnectionReason;

                // FailedAuthentication maps to the wrong-password fault; every reason other than
                // None or FailedAuthentication ends in UnabletoCheckAdminCredentials.
                switch (failedHostConnectionReason)
                {
                    case FailedHostConnectionReason.None:
                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Authentication OK");
                        return;

                    case FailedHostConnectionReason.FailedAuthentication:
                        logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Failed Authentication");
                        throw new FaultException(ProxyException.IncorrectWindowsUsernameOrPassword);
                }

                logProvider.Trace(MethodInfo.GetCurrentMethod().Name, "Authentication Not OK");
                throw new FaultException(ProxyException.UnabletoCheckAdminCredentials);
            }

            // The token is fetched through serviceCredentialManagement on each validation rather
            // than held in a field, and the password must match it exactly.
            var authToken = serviceCredentialManagement.GetAuthenticationTokenFromDisk(profileFolderProvider.SessionTokenPath);

            if (userName != AgentCustomAuthConnectionDetails.AgentUsername || password != authToken)
            {
                throw new FaultException(ProxyException.IncorrectLannotoUsernameOrPassword);
            }
        }
    }
}
