/*
 * Serializable description of a Gantt chart: the outer object carries the plotted date range as
 * strings and a list of categories, and each category holds its own list of segments. A reader
 * walks the data from chart to category to segment.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class GanttChartBrief
    {
        [DataMember]
        public string MinPlotDate { get; set; }

        [DataMember]
        public string MaxPlotDate { get; set; }

        [DataMember]
        public List<GanttChartCategoryBrief> Categories { get; set; }
    }

    [DataContract]
    public class GanttChartCategoryBrief
    {
        [DataMember]
        public string Category { get; set; }

        [DataMember]
        public List<GanttChartSegmentBrief> Segments { get; set; }
    }

    [DataContract]
    public class GanttChartSegmentBrief
    {
        [DataMember]
        public string StartTimestamp { get; set; }

        [DataMember]
        public string EndTimestamp { get; set; }

        /// <summary>
        /// Start and Duration are plain integers that sit beside the string timestamps. Nothing in
        /// this class derives one form from the other, so whoever builds the segment sets both
        /// independently.
        /// </summary>
        [DataMember]
        public int Start { get; set; }

        [DataMember]
        public int Duration { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public string Color { get; set; }
    }
}
