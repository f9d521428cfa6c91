using System.Collections.Generic;
using AsyncClient.DataTypes.Enums;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// One view of an object's data: text (plain, HTML, or RTF as base64), files or a table.
    /// </summary>
    public class Data
    {
        public ViewMode Type { get; set; }
        public string Caption { get; set; }
        public string StringValue { get; set; }
        public List<FileInfo> Files { get; } = new List<FileInfo>();
        public Table Table { get; } = new Table();
    }
}
