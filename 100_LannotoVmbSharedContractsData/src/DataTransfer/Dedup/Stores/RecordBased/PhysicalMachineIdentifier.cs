/*
 * Identifies a physical machine by customer and machine id, fixing the entity type to
 * PhysicalMachine. Equality, hashing, text, the property dictionary and rendering each build on
 * the base member and add the two ids.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Stores.RecordBased
{
    [DataContract]
    public class PhysicalMachineIdentifier : EntityIdentifier
    {
        [DataMember]
        public string CustomerId;
        [DataMember]
        public string PmId;

        public PhysicalMachineIdentifier() : base(Store.Contracts.EntityIdentifier.EntityTypes.PhysicalMachine)
        {
        }

        public PhysicalMachineIdentifier(string customerId, string pmId) : base(Store.Contracts.EntityIdentifier.EntityTypes.PhysicalMachine)
        {
            this.CustomerId = customerId;
            this.PmId = pmId;
        }

        #region Eq
        /// <summary>
        /// Only another PhysicalMachineIdentifier can match; both ids compare by value, and two
        /// nulls count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == this)
                return true;
            PhysicalMachineIdentifier i = obj as PhysicalMachineIdentifier;
            if (i == null)
                return false;
            bool rest =
                object.Equals(CustomerId, i.CustomerId) &&
                object.Equals(PmId, i.PmId);
            return rest;
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply wrap on overflow instead of throwing; a null id adds 0,
            // so with a null CustomerId the hash is just PmId's hash.
            unchecked
            {
                var hashCode = (CustomerId?.GetHashCode() ?? 0);
                hashCode = (hashCode * 397) ^ (PmId?.GetHashCode() ?? 0);
                return hashCode;
            }
        }
        #endregion
        public override string ToString()
        {
            return base.ToString() + " CustomerId: " + CustomerId + ", PmId: " + PmId;
        }

        public override void SetProperties(IDictionary<string, string> pairs)
        {
            // The base call checks EntityType first, and both keys must be present.
            base.SetProperties(pairs);
            this.CustomerId = pairs["CustomerId"];
            this.PmId = pairs["PmId"];
        }

        public override IDictionary<string, string> GetProperties()
        {
            var stuff = base.GetProperties();
            stuff["CustomerId"] = this.CustomerId;
            stuff["PmId"] = this.PmId;
            return stuff;
        }
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);
            // Add, unlike the base's indexer write, throws on a Dictionary already holding these
            // keys.
            props.Add("CustomerId", CustomerId);
            props.Add("PmId", PmId);
        }
    }
}
