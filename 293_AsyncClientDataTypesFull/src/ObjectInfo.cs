using AsyncClient.DataTypes.Enums;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// Describes a node of the mail store: its id, parent, mailbox (RootId), kind (Type: 1
    /// mailbox, 2 folder, 3 item), alias and the views its data holds (TypeView, ViewMode bits).
    /// </summary>
    public struct ObjectInfo
    {
        public ObjId obj_id;
        public ObjId Parent;
        public NodeId base_id;
        public ulong RootId;
        public int Type;
        public int TypeView;
        public string Alias;
        public DataState DataState;
    }
}
