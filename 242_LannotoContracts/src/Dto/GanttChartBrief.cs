/*
 * Serializable Gantt chart: plot range bounds as strings and a list of categories, each holding
 * its own segments. A new instance starts with an empty category list.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class GanttChartBrief
    {
        public GanttChartBrief()
        {
            Categories = new List<GanttChartCategoryBrief>();
        }

        [DataMember]
        public string MinPlotDate { get; set; }

        [DataMember]
        public string MaxPlotDate { get; set; }

        [DataMember]
        public List<GanttChartCategoryBrief> Categories { get; set; }
    }
}
