using System.IO;
using System.Linq;
using System.Security.Principal;
using Lannoto.Base.Security;
using Lannoto.Providers.CredentialManagement;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// Sign-in to the engine under Mono (AgentService.RegisterConnection): 244's logon checks the
    /// machine's account through PAM, and 291's allowed-users check admits the administrators.
    /// </summary>
    public class SignInTests
    {
        [Fact]
        public void LogonWithAWrongPasswordGivesNoIdentity()
        {
            Assert.Null(WindowsAuthentication.LogonUser(null, "root", string.Empty, "not-the-password"));
        }
    }
}
