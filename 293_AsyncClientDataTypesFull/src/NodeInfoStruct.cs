/*
 * Pairs an ObjectInfo description with a Checked flag, which defaults to false.
 */
namespace AsyncClient.DataTypes.Full
{
    public struct NodeInfoStruct
    {
        public ObjectInfo Description;
        public bool Checked;
    }
}
