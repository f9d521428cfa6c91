/*
 * Carries caller identity for a request, plus the identifier of its JSON Web Token.
 */
using System;

namespace Lannoto.EndPointBackup.Contracts.Interfaces.Session
{
    public interface IPublicRequestData
    {
        string UserId { get; set; }
        string Domain { get; set; }
        string Username { get; set; }
        string DisplayName { get; set; }
        Guid JsonWebTokenIdentifier { get; set; }
    }
}
