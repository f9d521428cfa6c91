using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FilePayloads;
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Contracts.FilePayloads
{
    /// <summary>
    /// Common base class of all payloads to facilitate correct serialization/deserialization
    /// </summary>
    [DataContract]
    [KnownType(typeof(EmptyPayload))]
    [KnownType(typeof(EntityPayload))]
    [KnownType(typeof(IdPayload))]
    public abstract class BasePayload : IPayload
    {
        /// <summary>
        /// Protected, so only derived payload types can be constructed.
        /// </summary>
        protected BasePayload()
        {
        }
    }
}
