/*
 * Target host for a restore; credentials are needed only when the address is not local.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class HostDetailsBrief
    {
        public string ServerAddress { get; set; }

        public bool IsLocalAddress { get; set; }

        public LoginCredentialsBrief Credentials { get; set; }

        /// <summary>
        /// Whitespace-only values count as missing here. A local address needs nothing else, while
        /// a remote one also needs a Credentials object with a user name and a password. Domain is
        /// not checked.
        /// </summary>
        public bool IsValid()
        {
            if (IsLocalAddress)
            {
                return !String.IsNullOrWhiteSpace(ServerAddress);
            }

            return !String.IsNullOrWhiteSpace(ServerAddress)
                && Credentials != null
                && !String.IsNullOrWhiteSpace(Credentials.Username)
                && !String.IsNullOrWhiteSpace(Credentials.Password);
        }
    }
}
