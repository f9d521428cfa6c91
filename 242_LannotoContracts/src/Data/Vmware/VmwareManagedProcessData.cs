/*
 * Passes the settings for a managed process: the service node, the job id, the VDDK version split
 * into major and minor integers, two log file names, a CDP flag, the process mode and a per-host
 * concurrency limit.
 */
using Lannoto.Contracts.Data.BackupAgents;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Vmware
{
    [DataContract]
    public class VmwareManagedProcessData
    {
        [DataMember]
        public BackupAgentNodes ServiceNode { get; set; }
        [DataMember]
        public string JobId { get; set; }
        [DataMember]
        public int VddkMajor { get; set; }
        [DataMember]
        public int VddkMinor { get; set; }
        [DataMember]
        public string VddkLogFileNameIdentifier { get; set; }
        [DataMember]
        public string ProcessLogFileName { get; set; }
        [DataMember]
        public bool CdpBackup { get; set; }
        [DataMember]
        public VddkManagedProcessMode VddkManagedProcessMode { get; set; }
        [DataMember]
        public int HostMaxConcurrency { get; set; }
    }
}
