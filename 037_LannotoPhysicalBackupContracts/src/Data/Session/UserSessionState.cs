/*
 * Session data for a user: identity fields plus a TokenPayload, with no behaviour of its own.
 */
using Lannoto.PhysicalBackup.Contracts.Data.JsonWebToken;

namespace Lannoto.PhysicalBackup.Contracts.Data.Session
{
    public class UserSessionState
    {
        public string Domain { get; set; }
        public string Username { get; set; }
        public string UserId { get; set; }
        public string DisplayName { get; set; }
        public TokenPayload Token { get; set; }
    }
}
