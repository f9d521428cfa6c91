/*
 * A plain implementation of IPublicRequestData that holds the user's id, domain, username, display
 * name and the token identifier as a Guid.
 */
using Lannoto.PhysicalBackup.Contracts.Interfaces.Session;
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data.Session
{
    public class PublicRequestData : IPublicRequestData
    {
        public string UserId { get; set; }
        public string Domain { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public Guid JsonWebTokenIdentifier { get; set; }
    }
}
