/*
 * Mutable struct holding three 64-bit identifiers; assignment copies all three, so changing a copy
 * leaves the original untouched.
 */
namespace AsyncClient.DataTypes.Full
{
    public struct NodeId
    {
        public ulong Id;
        public ulong SubId;
        public ulong RootId;

        public NodeId(ulong id, ulong subId, ulong rootId)
        {
            Id = id;
            SubId = subId;
            RootId = rootId;
        }
    }
}
