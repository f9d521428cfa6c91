using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.CentralMonitoringConsole
{
    /// <summary>
    /// The status is aggregated across all backup locations, so one disconnected location is enough
    /// to report the second value.
    /// </summary>
    [DataContract]
    public enum CmcBackupLocationStatus
    {
        [EnumMember]
        AllBackupLocationsConnected,

        [EnumMember]
        OnOrMoreBackupLocationsDisconnected,
        // The central monitoring provider's (207) names for the two statuses above.
        Connected = AllBackupLocationsConnected,
        Disconnected = OnOrMoreBackupLocationsDisconnected
    }
}
