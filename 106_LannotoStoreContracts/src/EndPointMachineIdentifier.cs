/*
 * Identifies an endpoint machine by customer id and machine id, built on EntityIdentifier with
 * EntityType fixed to EndPointMachine. Equality, hashing, property export and import each extend
 * the base version with these two fields.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Store.Contracts
{
    [DataContract]
    public class EndPointMachineIdentifier : EntityIdentifier
    {
        [DataMember]
        public string CustomerId;
        [DataMember]
        public string MachineId;
        public const string EntityPrefix = "ep";

        public EndPointMachineIdentifier(string machineId, string customerId) : base(EntityTypes.EndPointMachine)
        {
            MachineId = machineId;
            CustomerId = customerId;
        }

        public EndPointMachineIdentifier() : base(EntityTypes.EndPointMachine)
        {
        }

        public override int GetHashCode()
        {
            // Null fields contribute 0. Each step multiplies by 397 and XORs in the next part,
            // ending with the base EntityType hash.
            return ((CustomerId?.GetHashCode() ?? 0) * 397 ^ (MachineId?.GetHashCode() ?? 0)) * 397 ^ base.GetHashCode();
        }

        protected override bool MemberwiseEquals(EntityIdentifier entity)
        {
            // When reached from EntityIdentifier.Equals, the cast cannot fail, because that method
            // first requires the exact same runtime type.
            var cast = (EndPointMachineIdentifier)entity;

            return base.MemberwiseEquals(cast) && CustomerId == cast.CustomerId && MachineId == cast.MachineId;
        }

        public override void SetProperties(IDictionary<string, string> pairs)
        {
            base.SetProperties(pairs);
            // Runs after the base check that EntityType matches. If pairs is a Dictionary, a
            // missing CustomerId or MachineId key throws.
            CustomerId = pairs["CustomerId"];
            MachineId = pairs["MachineId"];
        }

        public override IDictionary<string, string> GetProperties()
        {
            var pairs = base.GetProperties();

            pairs["CustomerId"] = CustomerId;
            pairs["MachineId"] = MachineId;
            return pairs;
        }

        public override string ToString()
        {
            return $"{base.ToString()} CustomerId: {CustomerId}, EndPointId: {MachineId}";
        }

        [OnDeserialized]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // EntityType is not a data member and DataContractSerializer does not run
            // constructors, so the value is restored here after deserialization.
            EntityType = EntityTypes.EndPointMachine;
        }
    }
}
