/*
 * Pairs an ID with a string value.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class ProtectedData : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string Value { get; set; }

        public override string ToString()
        {
            // Returns only ID, so printing the object shows the key and not Value.
            return ID;
        }
    }
}
