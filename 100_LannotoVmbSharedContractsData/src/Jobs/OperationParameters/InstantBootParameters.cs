using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Instant boot parameters. ISCSIiqn and ISCSIPort default to fixed values, and the caller can
    /// replace them.
    /// </summary>
    [DataContract]
    public class InstantBootParameters : RestoreParameters
    {
        /// <summary>
        /// The ISCSI IQN (Azure endpoint) that will be used to share the disk virtually
        /// </summary>
        [DataMember]
        public string ISCSIiqn { get; set; } = "iqn.2015-07.com.lannoto";

        /// <summary>
        /// The ISCSI port to use (Azure endpoint) that will be used to share the disk virtually
        /// </summary>
        [DataMember]
        public int ISCSIPort { get; set; } = 36200;

        /// <summary>
        /// The id of the request as it was sent by Lannoto Central
        /// </summary>
        [DataMember]
        public string ClusterId { get; set; }

        /// <summary>
        /// The id of the request as it was sent by Lannoto Central
        /// </summary>
        [DataMember]
        public string CustomerId { get; set; }
        
        /// <summary>
        /// The original vm id. During a restore/cloning we need the old vm guid
        /// further for disk identifying.
        /// </summary>
        [DataMember]
        public string OldVmSystemGuid { get; set; }        

        /// <summary>
        /// The id of the session (DRIB or CDP IB) will be saved on the backup location
        /// </summary>
        [DataMember]
        public string InstantBootSessionId { get; set; }

        /// <summary>
        /// Together with InstantBootSessionId, this sets the kind of instant boot session.
        /// </summary>
        [DataMember]
        public InstantBootType InstantBootType { get; set; }

        /// <summary>
        /// When set to true, Live-Instant Boot for VM where backup location storage type is HDR will exclude ISO images for that VM.
        /// </summary>
        [DataMember]
        public bool ExcludeIso { get; set; }

        /// <summary>
        /// The iSCSI endpoint, the identifiers and the session are rendered. ExcludeIso is not.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);

            props[nameof(this.ISCSIiqn)] = this.ISCSIiqn;
            props[nameof(this.ISCSIPort)] = this.ISCSIPort;
            props[nameof(this.CustomerId)] = this.CustomerId;
            props[nameof(this.ClusterId)] = this.ClusterId;
            props[nameof(this.OldVmSystemGuid)] = this.OldVmSystemGuid;
            props[nameof(this.InstantBootSessionId)] = this.InstantBootSessionId;
            props[nameof(this.InstantBootType)] = this.InstantBootType;
        }
    }
}
