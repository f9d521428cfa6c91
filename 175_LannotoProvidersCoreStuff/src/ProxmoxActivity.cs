/*
 * An immutable value that names an operation kind with optional detail text; equality and hash
 * both use Operation and Detail, so equal pairs act as the same key.
 */
using System;

namespace Lannoto.Providers.CoreStuff
{
    public readonly struct ProxmoxActivity
    {
        public enum Operations
        {
            Nothing,
            BackupPerformShadowCopy,
            BackupDownloadData,
            Restore,
            RestoreUploadData,
            RestoreImportDisk,
            DecompressDeviceStream,
            InjectDevice,
            RestoreDevice,
            Cleanup,
            Overall,
            ZeroOut,
            ProxmoxRestoreOperation,
            ProxmoxRestoreAll
        }

        public readonly Operations Operation;
        public readonly string Detail;

        public ProxmoxActivity(Operations operation, string detail = null) =>
            (Operation, Detail) = (operation, detail);

        /// <summary>
        /// Operation Restore with detail "disk0" prints Restore:disk0, and a null detail prints
        /// just Restore.
        /// </summary>
        public override string ToString() => Operation.ToString() + (Detail == null ? string.Empty : ":" + Detail);

        /// <summary>
        /// Any object that is not a ProxmoxActivity yields null from the as-cast and compares
        /// unequal; Detail is compared ordinally.
        /// </summary>
        public override bool Equals(object obj) =>
            (obj as ProxmoxActivity?) is ProxmoxActivity pa && Operation == pa.Operation && Equals(Detail, pa.Detail);

        public override int GetHashCode() => HashCode.Combine(Operation, Detail);
    }
}
