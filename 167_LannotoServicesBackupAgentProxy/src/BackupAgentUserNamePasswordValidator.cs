/*
 * Checks the user name and password on each call to the hosted service in one of two ways: the
 * fixed service user name must come with the token stored at the profile's session-token path,
 * while any other name is checked as a local administrator's Windows credentials. Failures are
 * FaultExceptions carrying ProxyException messages, and BackupAgentProxyHelper matches the
 * token-failure message to raise an AuthenticationException on the client.
 */
using System;
using System.IdentityModel.Selectors;
using System.Reflection;
using System.ServiceModel;

using Lannoto.Contracts.Data.CredentialManagement;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Data.HostManagement;
using System.Linq;

namespace Lannoto.Services.BackupAgent.Proxy
{
    public class BackupAgentUserNamePasswordValidator: UserNamePasswordValidator
    {
        private readonly IServiceCredentialManagement serviceCredentialManagement;

        private readonly IProfileFolderProvider profileFolderProvider;

        private readonly ILogProvider logProvider;

        public BackupAgentUserNamePasswordValidator(IServiceCredentialManagement serviceCredentialManagement, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
        {
            // Only this argument is checked here; a null credential manager or log provider
            // surfaces only when Validate uses it.
            if (profileFolderProvider == null)
            {
                throw new ArgumentNullException(nameof(profileFolderProvider));
            }

            this.serviceCredentialManagement = serviceCredentialManagement;
            this.profileFolderProvider = profileFolderProvider;
            this.logProvider = logProvider;
        }

        public override void Validate(string userName, string password)
        {
            // Thrown as a plain ArgumentNullException, not a FaultException, so the client cannot
            // match it to a ProxyException message.
            if (userName == null || password == null)
            {
                throw new ArgumentNullException();
            }

            // String.Equals compares ordinally and case-sensitively, so a name differing only in
            // case takes the Windows path.
            if (!userName.Equals(BackupAgentConnectionDetails.BackupAgentUsername))
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Authenticating as a Windows User: " + userName);

                // "SERVER\admin" gives user admin on SERVER; "admin" gives user admin on
                // Environment.MachineName; any other number of parts uses the first part as user
                // on the local machine.
                string[]ArrUserName = userName.Split(new char[] {'\\'});
                HostConnectionResponse authenticationResult = serviceCredentialManagement.AuthenticateLocalAdminUsingWindowsCredentials(
                    (ArrUserName.Count()) == 2 ? ArrUserName[1] : ArrUserName[0],
                    password,
                    (ArrUserName.Count()) == 2 ? ArrUserName[0] : Environment.MachineName);

                // Only None lets the call through; FailedAuthentication means wrong credentials,
                // and every other reason reports that the check could not be made.
                switch (authenticationResult.FailedHostConnectionReason)
                {
                    case FailedHostConnectionReason.None:
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Authentication OK");
                        break;

                    case FailedHostConnectionReason.FailedAuthentication:
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Failed Authentication");
                        throw new FaultException(ProxyException.IncorrectWindowsUsernameOrPassword);
                    default:
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Authentication Not OK");
                        throw new FaultException(ProxyException.UnabletoCheckAdminCredentials);
                }
            }
            else
            {
                // Here the name already matches, so the password alone decides; the token is read
                // from disk on every call, so a replaced token file takes effect at once.
                if (userName != BackupAgentConnectionDetails.BackupAgentUsername ||
                    password != serviceCredentialManagement.GetAuthenticationTokenFromDisk(profileFolderProvider.SessionTokenPath))
                {
                    throw new FaultException(ProxyException.IncorrectLannotoUsernameOrPassword);
                }
            }
        }
    }
}
