/*
 * Carries one virtual disk listing entry as a serializable data contract with no logic; each
 * DataMember property is serialized.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto 
{
    [DataContract]
    public class ListVirtualDiskBrief
    {
        [DataMember]
        public string VirtualDiskPath { get; set; }
        /// <summary>
        /// Both timestamps are plain strings, so this type enforces no date format or time zone.
        /// </summary>
        [DataMember]
        public string Timestamp { get; set; }
        [DataMember]
        public string SerializedBackupVersionExtraInfo { get; set; }
        [DataMember]
        public string UtcTimeStamp { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public bool Encrypted { get; set; }
        [DataMember]
        public int HostType { get; set; }
    }
}
