using System.Collections.Generic;

namespace AsyncClient.DataTypes.Full
{
    /// <summary>
    /// The views of one object's data (body, attachments, properties...).
    /// </summary>
    public class DataInfo
    {
        public ObjectInfo Description;
        public List<Data> Views { get; } = new List<Data>();
    }
}
