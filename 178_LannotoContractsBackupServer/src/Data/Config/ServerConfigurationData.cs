/*
 * Carries server settings across a data contract. The ports are nullable, so an unset port stays
 * distinct from port zero. The session, instance and call limits and the remote-connection flag
 * are plain values, so they read as 0 or false when absent. The DataMember attributes set no
 * explicit Name, so renaming a property changes its wire name.
 */
using System;
using System.Runtime.Serialization;
using Lannoto.Contracts.BackupServer.Data.Config;

namespace Lannoto.Contracts.BackupServer.Data.Config
{
    [Serializable]
    [DataContract]
    public class ServerConfigurationData
    {
        [DataMember] public uint? ServerPort { get; set; }
        [DataMember] public uint? ControlPort { get; set; }
        [DataMember] public uint? DataPort { get; set; }
        [DataMember] public uint? DataPortV5 { get; set; }
        [DataMember] public uint? FilePort { get; set; }
        [DataMember] public uint? FileDataPort { get; set; }
        [DataMember] public uint? FilePortV5 { get; set; }
        [DataMember] public uint? FileDataPortV5 { get; set; }
        [DataMember] public string ServerAddress { get; set; }
        [DataMember] public uint MaxConcurrentSessions { get; set; }
        [DataMember] public uint MaxConcurrentInstances { get; set; }
        [DataMember] public uint MaxConcurrentCalls { get; set; }
        [DataMember] public bool AllowRemoteConnections { get; set; }
    }
}
