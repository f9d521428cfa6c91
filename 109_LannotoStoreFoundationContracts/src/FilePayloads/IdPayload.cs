/*
 * Keys a file by a bare integer Id, with no entity.
 */
using System.Runtime.Serialization;

namespace Lannoto.Store.Foundation.Contracts.FilePayloads
{
    /// <summary>
    /// Id-based payload, used for PPFs and free space databases.
    /// </summary>
    [DataContract]
    public class IdPayload : BasePayload
    {
        [DataMember]
        public int Id;

        public IdPayload(int id)
        {
            Id = id;
        }

        public override bool Equals(object obj)
        {
            var other = obj as IdPayload;
            // The runtime types must match exactly, so a subclass with the same Id is not equal.
            return other != null && other.GetType() == GetType() && Id == other.Id;
        }

        public override int GetHashCode()
        {
            // The Id is its own hash, so distinct ids never collide.
            return Id;
        }

        public override string ToString()
        {
            return "Id: " + Id;
        }
    }
}
