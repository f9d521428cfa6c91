using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Lannoto.EndPointBackup.Plugins.Agent.Main;
using Xunit;

namespace EndPointBackup.Tests
{
    /// <summary>
    /// A host's start on a machine where nothing has stored a certificate yet: under Mono the
    /// machine's My store has no folder until a certificate is added to it.
    /// </summary>
    public class CertificateStoreTests
    {
        [Fact]
        public void TheAgentsStartMakesItsCertificateWhereTheMachineHasNoMyStore()
        {
            // Mono keeps the machine's stores under /usr/share/.mono/certs, which no setting moves and
            // other tests fill: its store manager is pointed at an empty folder for this test.
            Type manager = typeof(X509Store).GetField("store", BindingFlags.Instance | BindingFlags.NonPublic).FieldType.Assembly.GetType("Mono.Security.X509.X509StoreManager");
            FieldInfo path = manager.GetField("_localMachinePath", BindingFlags.Static | BindingFlags.NonPublic);
            FieldInfo stores = manager.GetField("_machineStore", BindingFlags.Static | BindingFlags.NonPublic);
            object machinePath = path.GetValue(null), machineStores = stores.GetValue(null);
            string folder = Path.Combine(Path.GetTempPath(), "ep-certs-" + Guid.NewGuid());
            path.SetValue(null, folder);
            stores.SetValue(null, null);
            try
            {
                X509Certificate2 certificate = EndpointAgentController.DoSslCertificateCheck();

                Assert.Equal("CN=lannoto-epb-agent", certificate.Subject);
                Assert.True(certificate.HasPrivateKey);
            }
            finally
            {
                path.SetValue(null, machinePath);
                stores.SetValue(null, machineStores);
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
