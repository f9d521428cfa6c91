/*
 * Checks two parts of console sign-in: SessionProvider writing a session into the file it is
 * handed, protected through CryptographyProvider, and AuthProvider giving no result for a user
 * name that is not among the administrators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.PhysicalBackup;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Data.Session;
using Lannoto.PhysicalBackup.Providers.Authentication;
using Lannoto.PhysicalBackup.Providers.Security;
using Lannoto.PhysicalBackup.Session;
using Xunit;

namespace PhysicalBackup.Tests
{
    /// <summary>
    /// Signing in to the physical backup's web console, and the session it keeps.
    /// </summary>
    public class ConsoleAccessTests
    {
        [Fact]
        public void SessionsAreWrittenToTheSessionFile()
        {
            // A GUID in the name gives each run its own session file in the temp folder.
            string file = Path.Combine(Path.GetTempPath(), "pb-session-" + Guid.NewGuid() + ".dat");
            var cryptography = new CryptographyProvider();
            new SessionProvider(cryptography, file).SetSession(new UserSessionState
            {
                UserId = "user-1",
                Username = "admin",
                Token = new TokenPayload("user-1", 1)
            });

            // The same CryptographyProvider reads the file back, so the test holds only if
            // SetSession writes a dictionary keyed by user id that this provider can unprotect.
            var stored = cryptography.ReadAndUnProtect<Dictionary<string, UserSessionState>>(file);
            Assert.Equal("admin", stored["user-1"].Username);
        }

        [Fact]
        public void SignInRefusesAnAccountOutsideTheAdministrators()
        {
            // Refusal is expected as a null result, not an exception.
            Assert.Null(AuthProvider.GetInstance().AuthenticateUser(new LoginCredentials { Username = "nobody", Password = new LannotoEncryptedString("any") }));
        }
    }
}
