/*
 * A plain pair of a timestamp and a disk identifier, with no behaviour of its own.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public class BackupVersions
    {
        public DateTime TimeStamp { get; set; }
        public string DiskIdentifier { get; set; }
    }
}
