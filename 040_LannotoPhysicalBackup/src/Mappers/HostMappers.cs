/*
 * Converts a host brief used by restore operations into HostDetails, copying the server address
 * and converting the credentials with ToLoginCredentials; a null brief gives null.
 */
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api.Restore;

namespace Lannoto.PhysicalBackup.Mappers
{
    public static class HostMappers
    {
        public static HostDetails ToHostDetails(
            this HostDetailsBrief hostDetails)
        {
            if ( hostDetails == null)
            {
                return null;
            }
            return new HostDetails
            {
                Credentials     = hostDetails.Credentials.ToLoginCredentials(),
                ServerAddress   = hostDetails.ServerAddress
            };
        }
    }
}
