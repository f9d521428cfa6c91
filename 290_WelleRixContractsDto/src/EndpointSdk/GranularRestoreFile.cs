/*
 * Describes one file listed from a granular restore session, linked to its folder by
 * ParentDirectoryId.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    /// <summary>
    /// A file of a granular restore session's folder.
    /// </summary>
    [DataContract]
    public class GranularRestoreFile
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public long Size { get; set; }

        /// <summary>
        /// Not nullable, so an unset value serializes as DateTime.MinValue.
        /// </summary>
        [DataMember]
        public DateTime LastModified { get; set; }

        [DataMember]
        public string ParentDirectoryId { get; set; }
    }
}
