/*
 * Carries a page size and page index as ints; ReportFilterBrief inherits both for paged report
 * queries.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class PagingBrief
    {
        [DataMember(Name = "pageSize")]
        public int PageSize { get; set; }

        [DataMember(Name = "pageIndex")]
        public int PageIndex { get; set; }
    }
}
