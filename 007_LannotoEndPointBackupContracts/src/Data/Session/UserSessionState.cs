/*
 * Session state for a signed-in user: identity fields plus the token payload.
 */
using Lannoto.EndPointBackup.Contracts.Data.JsonWebToken;

namespace Lannoto.EndPointBackup.Contracts.Data.Session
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
