/*
 * Data contract reporting a machine's name and operating system version, both as plain strings.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PhysicalServerSdk
{
    [DataContract]
    public class PhysicalServerMachineDetails
    {
        [DataMember]
        public string MachineName { get; set; }
        
        [DataMember]
        public string OsVersion { get; set; }
    }
}
