/*
 * Copies a store-side server backup location into the AosV7 config type, wrapping its username and
 * password in a UserAccountCredential marked HashType.NoHash.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Store.AosV7.Helpers
{
    public class Mappers
    {
        public static ServerBackupLocation ToAosV7ServerBackupLocation(Store.Contracts.Locations.ServerBackupLocation serverBackupLocation)
        {
            return new ServerBackupLocation
            {
                ServerAddress = serverBackupLocation.ServerAddress,
                ControlPort = serverBackupLocation.ControlPort,
                DataPort = serverBackupLocation.DataPort,
                Credential = new UserAccountCredential(string.Empty, serverBackupLocation.Username, serverBackupLocation.Password, HashType.NoHash, 0, true)
            };
        }
    }
}
