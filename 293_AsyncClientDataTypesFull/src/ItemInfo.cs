using System.Collections.Generic;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// An item in a folder's list, with the columns shown for it.
    /// </summary>
    public class ItemInfo
    {
        public ObjectInfo Description;
        public string Name { get; set; }
        public List<Field> Data { get; set; }
    }
}
