using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Contracts.FilePayloads
{
    /// <summary>
    /// Payload of files that exist once per realm, such as the blacklist database.
    /// </summary>
    [DataContract]
    public class EmptyPayload : BasePayload
    {
        public override bool Equals(object obj)
        {
            return obj is EmptyPayload;
        }

        public override int GetHashCode()
        {
            return 0;
        }

        public override string ToString()
        {
            return GetType().Name;
        }
    }
}
