/*
 * Gives objects identity by GUID alone: equality and hashing use only Id, and RenderTo writes Id
 * into a property dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// An object identified uniquely with a GUID.
    /// </summary>
    [DataContract]
    public class GuidIdentified : IEquatable<GuidIdentified>, IRenderableAsProperties
    {
        /// <summary>
        /// The unique GUID identifier.
        /// </summary>
        [DataMember]
        public Guid Id;

        /// <summary>
        /// A null or non-GuidIdentified argument becomes null through the cast, so it compares
        /// unequal.
        /// </summary>
        public override bool Equals(object other) => Equals(other as GuidIdentified);

        /// <summary>
        /// The runtime type is not compared, so two different subclasses with the same Id are
        /// equal.
        /// </summary>
        public bool Equals(GuidIdentified other) => other != null && object.Equals(Id, other.Id);

        public override int GetHashCode() => Id.GetHashCode();

        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props.Add("Id", Id);
        }
    }
}
