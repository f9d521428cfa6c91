/*
 * Backup location on a server reached through an address, a control port and a data port, with a
 * username and password, and the base restore type GetRestoreableVersionsDirectly. The constructor
 * fixes the location type to Server.
 */
using MessagePack;
using System.Runtime.Serialization;
using Lannoto.Common.Core;
using Lannoto.Store.Contracts.Resource;
using System.Collections.Generic;

namespace Lannoto.Store.Contracts.Locations
{
    [DataContract]
    public class ServerBackupLocation : BackupLocation
    {
        [DataMember]
        public string Username { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        [DataMember]
        public AosVersions AosVersion { get; set; }

        [DataMember]
        public int ControlPort { get; set; }

        [DataMember]
        public int DataPort { get; set; }

        public ServerBackupLocation() : base(BackupLocationType.Server, RestoreTypes.GetRestoreableVersionsDirectly)
        {
            // AosVersions has no member for 0, a fresh property's default; the constructor sets
            // Version7 = 1.
            AosVersion = AosVersions.Version7;
            BackupLocationType = BackupLocationType.Server;
        }

        public void ClearPassword()
        {
            Password = string.Empty;
        }

        public enum AosVersions
        {
            [EnumMember]
            Version7 = 1,
        }

        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // Add throws if the base already wrote one of these keys; Password is not rendered,
            // and the pool is rendered only when set.
            props.Add(nameof(ServerAddress), ServerAddress);
            props.Add(nameof(Username), Username);
            props.Add(nameof(AosVersion), AosVersion);
            props.Add(nameof(ControlPort), ControlPort);
            props.Add(nameof(DataPort), DataPort);
            BackupLocationPool?.RenderTo(props);
        }
    }
}
