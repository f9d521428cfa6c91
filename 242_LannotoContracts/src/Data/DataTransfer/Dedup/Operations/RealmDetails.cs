/*
 * A realm selector extended with the realm's id and a bloated flag, both serialised as data
 * members. LogTo writes these two fields before the inherited selector fields.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    [DataContract]
    public class RealmDetails : RealmSelector
    {
        [DataMember]
        public Guid RealmId;
        [DataMember]
        public bool Bloated;


        public RealmDetails()
        {
        }

        /// <summary>
        /// Copies the selector's fields through the base copy constructor, then sets the realm id
        /// and flag.
        /// </summary>
        public RealmDetails(Guid realmId, bool bloated, RealmSelector realmSelector) : base(realmSelector)
        {
            RealmId = realmId;
            Bloated = bloated;
        }

        public override void LogTo(StringBuilder builder)
        {
            builder.AppendLine($"\t{nameof(RealmId)}:          {RealmId}");
            builder.AppendLine($"\t{nameof(Bloated)}:          {Bloated}");
            base.LogTo(builder);
        }
    }
}
