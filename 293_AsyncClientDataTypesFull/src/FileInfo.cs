using AsyncClient.DataTypes.Enums;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// An attachment in a files view: AType 1 for an attached item, 0 for a file.
    /// </summary>
    public class FileInfo
    {
        public byte AType { get; set; }
        public IconID Icon { get; set; }
        public string Name { get; set; }
        public byte[] Body { get; set; }
    }
}
