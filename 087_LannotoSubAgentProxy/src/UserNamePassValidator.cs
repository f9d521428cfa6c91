/*
 * Checks the user-name credentials of incoming calls to the host built in BuildService. Any name
 * other than the built-in account is split into domain and user and checked by the Windows
 * connection provider. An outcome of None accepts the caller, and every other outcome throws
 * FaultException with a message picked by the reason. The built-in account is accepted only when
 * its password equals the token read from disk. On the client, ProxyHelper rethrows a
 * CommunicationException whose inner exception is a FaultException as MessageSecurityException.
 */
using System;
using System.IdentityModel.Selectors;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.SubAgent.Proxy
{
  /// <summary>
  /// Validate user logins against windows system credentials without impersonating.
  /// NTLM handshake using current logged in credentials and then check if user is in local administrator group
  /// </summary>
  public class UserNamePassValidator : UserNamePasswordValidator
  {
    private readonly IWindowsConnectionProvider windowsConnectionProvider;
    private readonly ILogProvider logProvider;

    /// <summary>
    /// </summary>
    public UserNamePassValidator(IWindowsConnectionProvider windowsConnectionProvider, ILogProvider logProvider)
    {
      this.windowsConnectionProvider = windowsConnectionProvider;
      this.logProvider = logProvider;
    }

    /// <summary>
    /// This method will validate the Windows user credentials.
    /// If login fails an exception is thrown
    /// </summary>
    public override void Validate(string userName, string password)
    {
      if (userName == null || password == null)
      {
        throw new ArgumentNullException();
      }

      // Ordinal, case-sensitive comparison, so the built-in name in different letter case takes
      // the Windows path.
      if (!userName.Equals("LannotoSubAgentUser"))
      {
        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Authenticating as a Windows User");
        string[] userPiecesDomainFirst = userName.Split('\\');

        HostConnectionResponse windowsUsernameStdFormat = windowsConnectionProvider.AuthenticateLocalAdminUsingWindowsCredentials(userPiecesDomainFirst.Count() == 2 ? userPiecesDomainFirst[1] : userPiecesDomainFirst[0],
          password,
          userPiecesDomainFirst.Count() == 2 ? userPiecesDomainFirst[0] : Environment.MachineName);
        // Reasons other than None and FailedAuthentication fall through to the generic failure
        // below.
        switch (windowsUsernameStdFormat.FailedHostConnectionReason)
        {
          case FailedHostConnectionReason.None:
          {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Authentication OK");
            return;
          }
          case FailedHostConnectionReason.FailedAuthentication:
          {
            logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed Authentication");
            throw new System.ServiceModel.FaultException(ExceptionMessage.IncorrectWindowsUsernameOrPassword);
          }
        }

        logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Authentication Not OK");
        throw new System.ServiceModel.FaultException(ExceptionMessage.UnabletoCheckAdminCredentials);
      }

      // Only the built-in name reaches here, so the password comparison alone decides; the token
      // is read again on each validation.
      if (userName != "LannotoSubAgentUser" || password != windowsConnectionProvider.GetAuthenticationTokenFromDisk())
      {
        throw new System.ServiceModel.FaultException(ExceptionMessage.IncorrectLannotoUsernameOrPassword);
      }
    }
  }
}
