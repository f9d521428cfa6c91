/*
 * Per-request user identity: user ID, domain, user name, display name and the identifier of the
 * JSON web token used.
 */
using Lannoto.EndPointBackup.Contracts.Interfaces.Session;

namespace Lannoto.EndPointBackup.Contracts.Data.Session
{
    public class PublicRequestData : IPublicRequestData
    {
        public string UserId { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }

        public System.Guid JsonWebTokenIdentifier { get; set; }
    }
}
