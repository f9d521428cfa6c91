/*
 * Serializable record of a VMware configuration file's backup path, size and directory identifier,
 * which copies those three values into a property dictionary for rendering.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Formatters;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers
{
    [DataContract]
    public class VmwareConfigFile : IRenderableAsProperties
    {
        [DataMember]
        public string BackupFilePath { get; set; }

        [DataMember]
        public long Size { get; set; }

        [DataMember]
        public string DirectoryIdentifier { get; set; }

        /// <summary>
        /// Uses the indexer, so existing entries with the same names are overwritten rather than
        /// throwing, and null strings are stored as null.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props[nameof(BackupFilePath)] = BackupFilePath;
            props[nameof(Size)] = Size;
            props[nameof(DirectoryIdentifier)] = DirectoryIdentifier;
        }
    }


}
