/*
 * Payloads for endpoint alerts, each extending AlertEndpointPayloadBase, which carries trigger
 * time, time zone and language id. The two restore payloads share the same fields for endpoint,
 * customer, destination, restore type, version, formatted size, timing and warning. The failed one
 * adds error codes and an aborted flag. The config backup payload carries two display names and a
 * backup status.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertEndpointPayloadBase
    {
        /// <summary>
        /// Kept as a string, so its format is set by whoever fills it. TimeZoneInfo is likewise a
        /// plain string, not a System.TimeZoneInfo.
        /// </summary>
        [DataMember]
        public string TriggerTime { get; set; }

        [DataMember]
        public string TimeZoneInfo { get; set; }

        [DataMember]
        public string LanguageId { get; set; }
    }
    /// <summary>
    /// Payload for failing configuration backups, naming the entity and the endpoint manager and
    /// carrying their ConfigBackupStatus.
    /// </summary>
    public class AlertEndpointConfigBackupsFailing : AlertEndpointPayloadBase
    {
        [DataMember]
        public string EntityDisplayName { get; set; }

        [DataMember]
        public string EndpointManagerFriendlyName { get; set; }

        [DataMember]
        public ConfigBackupStatus ConfigBackupStatus { get; set; }
    }

    /// <summary>
    /// Restore that did not succeed; beyond the shared fields it lists error codes and whether the
    /// run was aborted.
    /// </summary>
    public class AlertEndpointFailedRestore : AlertEndpointPayloadBase
    {
        [DataMember]
        public string EndpointName { get; set; }

        [DataMember]
        public string CustomerEntityDisplayName { get; set; }

        [DataMember]
        public string RestoreDestinationName { get; set; }

        [DataMember]
        public bool RestoredToManager { get; set; }

        [DataMember]
        public EndpointSubOperationType RestoreType { get; set; }

        [DataMember]
        public string RestoreVersion { get; set; }

        /// <summary>
        /// Size, duration and start and end times arrive as preformatted text, so nothing here can
        /// compute with them.
        /// </summary>
        [DataMember]
        public string RestoredSizeFormatted { get; set; }

        [DataMember]
        public string Duration { get; set; }

        [DataMember]
        public string TimeStarted { get; set; }

        [DataMember]
        public string TimeEnded { get; set; }

        [DataMember]
        public bool HasWarning { get; set; }

        [DataMember]
        public List<string> ErrorCodes { get; set; }

        [DataMember]
        public bool Aborted { get; set; }
    }

    /// <summary>
    /// Same members as AlertEndpointFailedRestore minus ErrorCodes and Aborted. The two classes do
    /// not share a base for these fields, so a field added to one is not added to the other.
    /// </summary>
    public class AlertEndpointSuccessfulRestore: AlertEndpointPayloadBase
    {
        [DataMember]
        public string EndpointName { get; set; }

        [DataMember]
        public string CustomerEntityDisplayName { get; set; }

        [DataMember]
        public string RestoreDestinationName { get; set; }

        [DataMember]
        public bool RestoredToManager { get; set; }

        [DataMember]
        public EndpointSubOperationType RestoreType { get; set; }

        [DataMember]
        public string RestoreVersion { get; set; }

        [DataMember]
        public string RestoredSizeFormatted { get; set; }

        [DataMember]
        public string Duration { get; set; }

        [DataMember]
        public string TimeStarted { get; set; }

        [DataMember]
        public string TimeEnded { get; set; }

        [DataMember]
        public bool HasWarning { get; set; }
    }
}
