using AsyncClient.DataTypes.Enums;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// A mailbox or folder in the browser's tree.
    /// </summary>
    public class NodeInfo
    {
        public ObjectInfo Description;
        public string Name { get; set; }
        public int Type { get; set; }
        public int IconId { get; set; }
        public SubView CountType { get; set; }
        public ListMode ListMode { get; set; }
    }
}
