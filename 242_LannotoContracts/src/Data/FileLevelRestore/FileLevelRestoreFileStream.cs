/*
 * Exposes a Stream as a data contract member so that file contents can accompany it.
 */
using System.IO;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class FileLevelRestoreFileStream
    {
        [DataMember]
        public Stream FileStream { get; set; }
    }
}
