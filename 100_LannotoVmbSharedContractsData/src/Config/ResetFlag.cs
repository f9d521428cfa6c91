/*
 * Serializable record saying whether a backup reset is needed for an entity, VM, cluster, location
 * and realm. It also holds whether the reset is permitted or forced and whether a backup was
 * already taken. It renders itself for logging in two ways: as multi-line text and as a property
 * dictionary.
 */
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    
    public class ResetFlag : IRenderableAsProperties
    {
        [DataMember]
        public bool ResetRequired { get; set; }
        [DataMember]
        public ResetBackupReason ResetRequiredReason { get; set; }

        [DataMember]
        public bool ResetPermissionGranted { get; set; }
        [DataMember]
        public bool ForceReset { get; set; }

        [DataMember]
        public bool BackupTaken { get; set; }

        [DataMember]
        public EntityIdentifier Entity { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string RealmId { get; set; }

        /// <summary>
        /// Writes one "Name = value" line per field using AppendLine. A null Entity is written as
        /// the text "null" instead of an empty value.
        /// </summary>
        public string GetLogInformation()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"ClusterId = {ClusterId}");
            sb.AppendLine($"VirtualMachineSystemId = {VirtualMachineSystemId}");
            sb.AppendLine($"ResetRequired = {ResetRequired}");
            sb.AppendLine($"BackupTaken = {BackupTaken}");
            sb.AppendLine($"ResetRequiredReason = {ResetRequiredReason}");
            sb.AppendLine($"ResetPermissionGranted = {ResetPermissionGranted}");
            sb.AppendLine($"ForceReset = {ForceReset}");
            sb.AppendLine($"RealmId = {RealmId}");
            sb.AppendLine($"Entity = {Entity?.ToString() ?? "null"}");
            sb.AppendLine($"RealmId = {RealmId}");

            return sb.ToString();
        }

        /// <summary>
        /// Writes through the indexer, so existing keys with these names are overwritten rather
        /// than causing an error. Entity and ResetRequiredReason are stored as their objects, not
        /// converted to text.
        /// </summary>
        public void RenderTo(System.Collections.Generic.IDictionary<string, object> props)
        {
            props["ClusterId"] = ClusterId;
            props["VirtualMachineSystemId"] = VirtualMachineSystemId;
            props["ResetRequired"] = ResetRequired;
            props["ResetRequiredReason"] = ResetRequiredReason;
            props["ResetPermissionGranted"] = ResetPermissionGranted;
            props["ForceReset"] = ForceReset;
            props["BackupTaken"] = BackupTaken;
            props["RealmId"] = RealmId;
            props["BackupLocationId"] = BackupLocationId;
            props["Entity"] = Entity;
        }
    }
}
