using System;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.Vmb.SharedContracts.Data.BackupData
{
    /// <summary>
    /// KnownType lets a VirtualMachineRestoreDetails travel where the base type is declared in a
    /// data contract.
    /// </summary>
    [KnownType(typeof(VirtualMachineRestoreDetails))]
    [DataContract]
    public class EntityRestoreDetails
    {
        [DataMember]
        public Guid RealmId { get; set; }

        [DataMember]
        public EntityIdentifier Entity { get; set; }

        /// <summary>
        /// Example output: "&lt;entity text&gt; (&lt;realm guid&gt;)"; a null Entity renders as an
        /// empty string.
        /// </summary>
        public override string ToString()
        {
            return $"{Entity} ({RealmId})";
        }
    }
}
