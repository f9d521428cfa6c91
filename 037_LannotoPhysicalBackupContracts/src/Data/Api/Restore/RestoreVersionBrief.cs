/*
 * A chosen backup version, with its entity details, encryption flags, and the key supplied to open
 * it.
 */
using System;

namespace Lannoto.PhysicalBackup.Contracts.Data.Api.Restore
{
    public class RestoreVersionBrief
    {
        public string EntityDetails { get; set; }

        public DateTime Version { get; set; }

        public bool IsEncrypted { get; set; }

        public bool RequireEncryptionKey { get; set; }

        public string EncryptionKey { get; set; }
    }
}
