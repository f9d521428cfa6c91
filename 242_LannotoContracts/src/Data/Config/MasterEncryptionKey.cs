/*
 * Identifiable master encryption key string, with the time it was added and the time it was last
 * used.
 */
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class MasterEncryptionKey : IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public DateTime LastUsed { get; set; }

        [DataMember]
        public DateTime InsertedOn { get; set; }

        /// <summary>
        /// Returns the ID, so a display or log of this object shows the ID and not the key.
        /// </summary>
        public override string ToString()
        {
            return ID;
        }
    }
}
