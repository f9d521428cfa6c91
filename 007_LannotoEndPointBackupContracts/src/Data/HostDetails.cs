/*
 * Pairs a server address with the credentials used to log in there.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class HostDetails
    {
        public string ServerAddress { get; set; }

        public LoginCredentials Credentials { get; set; }
    }
}
