/*
 * Wire form of install progress: the current activity, its percentage, and the host named by
 * address.
 */
namespace Lannoto.Contracts.Data.Installers
{
    using System.Runtime.Serialization;

    [DataContract]
    public class InstallProgressSerializable
    {
        [DataMember]
        public string Activity { get; set; }

        [DataMember]
        public int ProgressPercentage { get; set; }

        [DataMember]
        public string HostAddress { get; set; }
    }
}
