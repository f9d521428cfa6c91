/*
 * Pairs a file's name with its full location.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DriveManagement
{
    public class LannotoFileInfo
    {
        [DataMember]
        public string Filename { get; set; }

        [DataMember]
        public string FullLocation { get; set; }
    }
}
