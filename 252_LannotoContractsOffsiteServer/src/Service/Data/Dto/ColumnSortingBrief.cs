/*
 * Names one column and whether to sort it ascending; false means descending.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class ColumnSortingBrief
    {
        [DataMember(Name = "columnName")]
        public string ColumnName { get; set; }

        [DataMember(Name = "sortAsc")]
        public bool SortAsc { get; set; }
    }
}
