/*
 * Describes one VM configuration file: its backup file path, its size and a directory identifier.
 * RenderTo copies these three values into a property dictionary.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Vmb.SharedContracts.Data.Controllers
{
    [DataContract]
    public class VmConfigFile : IRenderableAsProperties
    {
        [DataMember] public string BackupFilePath { get; set; }
        [DataMember] public long Size { get; set; }
        [DataMember] public string DirectoryIdentifier { get; set; }

        /// <summary>
        /// Writes through the indexer, so keys already in props are overwritten.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["BackupFilePath"] = BackupFilePath;
            props["Size"] = Size;
            props["DirectoryIdentifier"] = DirectoryIdentifier;
        }
    }
}
