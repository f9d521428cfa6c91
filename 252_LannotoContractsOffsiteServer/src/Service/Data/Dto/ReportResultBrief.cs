/*
 * Generic report page: a total count and a list of T results.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ReportResultBrief<T>
    {
        /// <summary>
        /// Starts Result as an empty list so a new instance sends an empty list rather than null.
        /// </summary>
        public ReportResultBrief()
        {
            Result = new List<T>();
        }

        [DataMember(Name = "totalResults")]
        public int TotalResults { get; set; }

        [DataMember(Name = "result")]
        public List<T> Result { get; set; }
    }
}
