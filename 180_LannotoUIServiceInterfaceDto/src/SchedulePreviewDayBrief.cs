/*
 * Describes one calendar day in a schedule preview, with Day, Month and Year held as separate
 * integers rather than a date, plus the timed entries on that day; nothing sets the entry list, so
 * it starts null.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System.Collections.Generic;
  using System.Runtime.Serialization;
  
  #region UI.Mod

  #endregion

	[DataContract]
	public class SchedulePreviewDayBrief
	{
    #region Serializable Properties

    [DataMember] 
    public string Label { get; set; }

    [DataMember] 
    public int Day { get; set; }

    [DataMember] 
    public int Month { get; set; }

    [DataMember]
    public int Year { get; set; }

    [DataMember]
    public List<SchedulePreviewDayItemBrief> SchedulePreviewDayItemBriefs { get; set; }

    #endregion    
	}	
}
