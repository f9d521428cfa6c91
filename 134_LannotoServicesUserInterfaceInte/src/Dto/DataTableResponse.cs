/*
 * Returns tabular data as a total record count, a display record count, an echo string and rows,
 * each row a string array. The prefixed lowercase names are the serialized keys, because
 * DataMember sets no Name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class DataTableResponse
    {
        [DataMember]
        public int iTotalRecords { get; set; }

        [DataMember]
        public int iTotalDisplayRecords { get; set; }

        [DataMember]
        public string sEcho { get; set; }

        [DataMember]
        public List<string[]> aaData { get; set; }
    }
}
