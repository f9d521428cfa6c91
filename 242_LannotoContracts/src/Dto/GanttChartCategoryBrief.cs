/*
 * Serializable row of a Gantt chart: a category label and its segments, with the segment list
 * created empty by the constructor.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class GanttChartCategoryBrief
    {
        public GanttChartCategoryBrief()
        {
            Segments = new List<GanttChartSegmentBrief>();
        }

        [DataMember]
        public string Category { get; set; }

        [DataMember]
        public List<GanttChartSegmentBrief> Segments { get; set; }
    }
}
