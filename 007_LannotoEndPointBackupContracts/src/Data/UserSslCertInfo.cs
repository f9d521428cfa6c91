/*
 * Holds an SSL certificate file path and its password.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class UserSslCertInfo
    {
        public string Path { get; set; }

        public string Password { get; set; }
    }
}
