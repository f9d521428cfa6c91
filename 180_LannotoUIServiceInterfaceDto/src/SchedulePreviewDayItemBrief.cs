/*
 * Holds one timed entry in a preview day: hour and minutes, whether it belongs to the secondary
 * schedule, and a label.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
  using System.Runtime.Serialization;
  
  #region UI.Mod

  #endregion

	[DataContract]
	public class SchedulePreviewDayItemBrief
	{
    #region Serializable Properties

	  [DataMember] 
    public int Hour { get; set; }

    [DataMember] 
    public int Minutes { get; set; }

    [DataMember]
    public bool IsSecondary { get; set; }

	  /// <summary>
	  /// Has no DataMember attribute, so a DataContractSerializer leaves it out and it is null
	  /// after a round trip.
	  /// </summary>
	  public SummaryVirtualMachineBrief VirtualMachineBrief { get; set; }

    [DataMember]
    public string Label { get; set; }

    #endregion    
	}	
}
