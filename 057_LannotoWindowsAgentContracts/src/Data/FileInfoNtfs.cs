/*
 * Data-contract record of one NTFS entry: its volume, offset, size, reference numbers, name,
 * attributes and modification time, with checks for directory, dot and root entries. KnownType
 * lets serialized data carry the DirectoryInfoNtfs subtype.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using Newtonsoft.Json.Converters;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    [DataContract]
    [KnownType(typeof(DirectoryInfoNtfs))]
    public class FileInfoNtfs
    {
        [DataMember]
        public int VolumeId;

        [DataMember]
        public long ByteOffset { get; set; }

        [DataMember]
        public long FileSize;

        [DataMember]
        public ulong FileReferenceNumber;

        [DataMember]
        public ulong ParentFileReference;

        [DataMember]
        public string Id;

        [DataMember]
        public string FileName;

        [DataMember]
        public string Attributes;

        [DataMember]
        public DateTime DateModified;

        [DataMember]
        public VolumeInfo VolumeInfo;

        /// <summary>
        /// Any "D" in the attribute string counts as a directory. Null attributes count as not a
        /// directory.
        /// </summary>
        public virtual bool IsDirectory()
        {
            if (Attributes == null)
            {
                return false;
            }
            return Attributes.Contains("D");
        }

        public bool IsDot()
        {
            return FileName == ".";
        }

        /// <summary>
        /// An entry whose parent reference equals its own reference counts as the root.
        /// </summary>
        public bool IsRoot()
        {
            return FileReferenceNumber == ParentFileReference;
        }
    }
}
