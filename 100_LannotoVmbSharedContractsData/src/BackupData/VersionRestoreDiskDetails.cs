/*
 * Describes one disk of a backup version for restore: its source and platform paths and names, its
 * backup and parent file names, whether it is a parent or a root, and the reason restoring it may
 * not be supported; RenderTo copies each field into a property map.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Vmb.SharedContracts.Data.BackupData
{
    [DataContract]
    public class VersionRestoreDiskDetails : IRenderableAsProperties
    {
        /// <summary>
        /// A const string is copied at compile time into every assembly that reads it, so changing
        /// the value needs those callers rebuilt.
        /// </summary>
        public const string MinimumSupportedVersion = "7.5.6.0";

        [DataMember]
        public string SourceFilepath { get; set; }

        [DataMember]
        public string PlatformFilepath { get; set; }

        [DataMember]
        public string PlatformFilename { get; set; }

        [DataMember]
        public string BackupFilename { get; set; }

        [DataMember]
        public string ParentFilename { get; set; }

        [DataMember]
        public bool IsParent { get; set; }

        [DataMember]
        public bool IsRoot { get; set; }

        [DataMember]
        public RestoreDiskNotSupportedReason NotSupportedReason { get; set; }

        public void RenderTo(IDictionary<string, object> props)
        {
            props["SourceFilepath"] = this.SourceFilepath;
            props["PlatformFilepath"] = this.PlatformFilepath;
            props["PlatformFilename"] = this.PlatformFilename;
            props["BackupFilename"] = this.BackupFilename;
            props["ParentFilename"] = this.ParentFilename;
            props["IsParent"] = this.IsParent;
            props["IsRoot"] = this.IsRoot;
            props["NotSupportedReason"] = this.NotSupportedReason;
        }
    }
}
