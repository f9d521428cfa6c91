using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.CentralMonitoringConsole
{
    /// <summary>
    /// Each member's comment gives the icon colour the console shows. OnlineNoStatus is connected
    /// but is grouped under the unknown backup status.
    /// </summary>
    [DataContract]
    public enum CmcConnectionStatus
    {
        [EnumMember]
        Online, //Green Status Icon
        [EnumMember]
        Offline, //Red Status Icon
        [EnumMember]
        AuthenticationFailed, //Red Status Icon
        [EnumMember]
        IncompatibleVersion, //Red Status Icon
        [EnumMember]
        Error, //Red Status Icon
        [EnumMember]
        Unknown, //White Status Icon
        [EnumMember]
        OnlineNoStatus, //White Status Icon (listed under Unknown Backup Status)
        // The central monitoring provider's (207) name for Online.
        Connected = Online,
        // Appended for the engine (221), which names them.
        [EnumMember] InvalidContext = 7,
        [EnumMember] ServerNPResult = 8
    }
}
