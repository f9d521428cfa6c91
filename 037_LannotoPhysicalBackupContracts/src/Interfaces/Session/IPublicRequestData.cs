using System;

namespace Lannoto.PhysicalBackup.Contracts.Interfaces.Session
{
    /// <summary>
    /// Identity carried with each request.
    /// </summary>
    public interface IPublicRequestData
    {
        /// <summary>
        /// Serves as the session lookup key for ISessionProvider.
        /// </summary>
        string UserId { get; set; }

        string Domain { get; set; }

        string Username { get; set; }

        string DisplayName { get; set; }

        /// <summary>
        /// This is set internally to index sessions regardless of if we're basic auth or in a token
        /// </summary>
        Guid JsonWebTokenIdentifier { get; set; }
    }
}
