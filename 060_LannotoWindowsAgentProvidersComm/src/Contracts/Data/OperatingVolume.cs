/*
 * Identifies one volume by name and by letter; ResultEntry keeps a list of these.
 */
using System.Runtime.Serialization;

namespace Lannoto.WindowsAgent.Providers.Common.Contracts.Data
{
    [DataContract]
    public class OperatingVolume
    {
        [DataMember]
        public string VolumeName;

        [DataMember]
        public string VolumeLetter;
    }
}
