/*
 * Gives each stored-data category a one-byte code, with Invalid set to 0xff, apart from the
 * 0x00–0x07 range.
 */
using Microsoft.Azure.Storage.Blob;

namespace RenvaNor.Providers.Azure.Data
{
    public enum Categories : byte
    {
        Invalid = 0xff,
        FreeSpaceDb = 0x00,
        LifetimeDb = 0x01,
        MappingDb = 0x02,
        VersionInfo = 0x03,
        VmConfig = 0x04,
        BackupData = 0x05,
        RawDataFile = 0x06,
        BlackBlockListDb = 0x07
    }
}
