/*
 * Immutable value describing one replicated file: its id, trimmed identifier and source path, the
 * UTC version range it covers, a full-copy flag, a byte size and a GUID. The constructor checks
 * every argument. Equals, GetHashCode and the == and != operators share one field set that leaves
 * out VhdGuidIdentifier.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.Replication.Data
{
    public struct ReplicationFile : IEquatable<ReplicationFile>
    {
        public readonly ulong FileId;
        public readonly string Identifier;
        public readonly string FileSourcePath;
        public readonly DateTime StartVersion;
        public readonly DateTime EndVersion;
        public readonly bool FullCopy;
        public readonly long Size;
        public readonly Guid VhdGuidIdentifier;


        /// <summary>
        /// Rejects a negative size, a null or whitespace identifier or path, an unset (default)
        /// start or end time, a non-Utc Kind, and an end before the start. Equal start and end
        /// times are accepted and give a zero-length range.
        /// </summary>
        public ReplicationFile(ulong fileId, string identifier, string sourcePath, DateTime startVersion, DateTime endVersion, bool fullCopy, long size, Guid vhdGuidIdentifier)
        {
            if (size < 0) throw new ArgumentOutOfRangeException(nameof(size));
            Size = size;
            FileId = fileId;
            if (string.IsNullOrWhiteSpace(identifier))
                throw new ArgumentNullException(nameof(identifier));
            if (string.IsNullOrWhiteSpace(sourcePath))
                throw new ArgumentNullException(nameof(sourcePath));
            // Because the stored text is trimmed, " disk1 " and "disk1" produce equal values,
            // since Equals compares only the trimmed strings.
            Identifier = identifier.Trim();
            FileSourcePath = sourcePath.Trim();
            if (startVersion == default(DateTime))
                throw new ArgumentNullException(nameof(startVersion));
            if (endVersion == default(DateTime))
                throw new ArgumentNullException(nameof(endVersion));
            if (startVersion.Kind != DateTimeKind.Utc)
                throw new ArgumentException(nameof(startVersion));
            if (endVersion.Kind != DateTimeKind.Utc)
                throw new ArgumentException(nameof(endVersion));
            if (endVersion < startVersion)
                throw new ArgumentOutOfRangeException(nameof(endVersion));
            StartVersion = startVersion;
            EndVersion = endVersion;
            FullCopy = fullCopy;
            VhdGuidIdentifier = vhdGuidIdentifier;
        }

        #region Implementation of IEquatable<ReplicationFile>

        public override bool Equals(object obj)
        {
            return obj is ReplicationFile && Equals((ReplicationFile) obj);
        }

        /// <summary>
        /// Two files that differ only in VhdGuidIdentifier are equal. GetHashCode leaves that GUID
        /// out too, so equal values still hash alike. Strings compare exactly, so case matters.
        /// </summary>
        public bool Equals(ReplicationFile other)
        {
            return
                 (FileId == other.FileId) &&
                 Identifier == other.Identifier &&
                 FileSourcePath == other.FileSourcePath &&
                 StartVersion == other.StartVersion &&
                 EndVersion == other.EndVersion &&
                 FullCopy == other.FullCopy &&
                 Size == other.Size;
        }

        /// <summary>
        /// Multiplies and adds over the same fields that Equals compares. EqualityComparer accepts
        /// null strings, which a default struct holds.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -565509477;
            hashCode = hashCode * -1521134295 + FileId.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Identifier);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(FileSourcePath);
            hashCode = hashCode * -1521134295 + StartVersion.GetHashCode();
            hashCode = hashCode * -1521134295 + EndVersion.GetHashCode();
            hashCode = hashCode * -1521134295 + FullCopy.GetHashCode();
            hashCode = hashCode * -1521134295 + Size.GetHashCode();
            return hashCode;
        }

        public static bool operator == (ReplicationFile file1, ReplicationFile file2)
        {
            return file1.Equals(file2);
        }

        public static bool operator != (ReplicationFile file1, ReplicationFile file2)
        {
            return !(file1 == file2);
        }

        #endregion
    }
}
