using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Lannoto.PhysicalBackup;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.JsonWebToken;
using Lannoto.PhysicalBackup.Contracts.Data.Session;
using Lannoto.PhysicalBackup.Plugins.WebServer;
using Lannoto.PhysicalBackup.Providers.Authentication;
using Lannoto.PhysicalBackup.Providers.Security;
using Lannoto.PhysicalBackup.Session;
using Microsoft.Owin.Hosting;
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
            string file = Path.Combine(Path.GetTempPath(), "pb-session-" + Guid.NewGuid() + ".dat");
            var cryptography = new CryptographyProvider();
            new SessionProvider(cryptography, file).SetSession(new UserSessionState
            {
                UserId = "user-1",
                Username = "admin",
                Token = new TokenPayload("user-1", 1)
            });

            var stored = cryptography.ReadAndUnProtect<Dictionary<string, UserSessionState>>(file);
            Assert.Equal("admin", stored["user-1"].Username);
        }

        [Fact]
        public void SignInRefusesAnAccountOutsideTheAdministrators()
        {
            Assert.Null(AuthProvider.GetInstance().AuthenticateUser(new LoginCredentials { Username = "nobody", Password = new LannotoEncryptedString("any") }));
        }

        [Fact]
        public async Task AnApiPreflightFromAnotherOriginIsAnsweredWithTheCorsHeaders()
        {
            using (WebApp.Start<WebServerConfiguration>("http://127.0.0.1:35598"))
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                var preflight = new HttpRequestMessage(HttpMethod.Options, "http://127.0.0.1:35598/api/job/start/restore");
                preflight.Headers.Add("Origin", "http://console.test");
                preflight.Headers.Add("Access-Control-Request-Method", "POST");

                HttpResponseMessage response = await client.SendAsync(preflight);
                Assert.Equal(200, (int)response.StatusCode);
                Assert.Equal("*", Assert.Single(response.Headers.GetValues("Access-Control-Allow-Origin")));
            }
        }
    }
}
