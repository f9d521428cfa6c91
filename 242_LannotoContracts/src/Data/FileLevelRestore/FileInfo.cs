/*
 * Data contract that wraps a single file name and is separate from System.IO.FileInfo.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [DataContract]
    public class FileInfo
    {
        [DataMember]
        public string Filename { get; set; }
    }
}
