/*
 * Serialisable description of one database field: names, format, data type, key and null flags,
 * default value and case-sensitivity mode.
 */
using Lannoto.Contracts.Data.Database.Enums;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Database
{
    [DataContract]
    public class FieldProperty
    {
        /// <summary>
        /// CaseSensitivity starts as SqliteDefault; every other property keeps its type default
        /// until set.
        /// </summary>
        public FieldProperty()
        {
            CaseSensitivity = ComparisonMode.SqliteDefault;
        }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string FullName { get; set; }

        [DataMember]
        public string Format { get; set; }

        [DataMember]
        public DataType FieldType { get; set; }

        [DataMember]
        public bool AutoIncrement { get; set; }

        [DataMember]
        public bool PrimaryKey { get; set; }

        [DataMember]
        public bool NotNull { get; set; }

        [DataMember]
        public object DefaultValue { get; set; }

        [DataMember]
        public ComparisonMode CaseSensitivity { get; set; }

        public override string ToString()
        {
            // FullName is preferred when it is set and non-empty; otherwise Name is returned, even
            // if it is null.
            if (!string.IsNullOrEmpty(FullName))
            {
                return FullName;
            }
            return Name;
        }
    }
}
