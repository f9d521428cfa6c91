using System.Collections.Generic;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// A column of an item's row: its caption, text or icon, how it is shown (Type, a FieldType)
    /// and where it takes part (ColumnMask, FieldShowFlags).
    /// </summary>
    public class Field
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public int Icon { get; set; }
        public int Type { get; set; }
        public List<int> ColumnMask { get; } = new List<int>();
    }
}
