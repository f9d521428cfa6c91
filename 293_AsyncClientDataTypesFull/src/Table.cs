using System.Collections.Generic;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// A table view: column captions and rows of cell texts.
    /// </summary>
    public class Table
    {
        public List<string> Columns { get; } = new List<string>();
        public List<List<string>> Data { get; set; }
    }
}
