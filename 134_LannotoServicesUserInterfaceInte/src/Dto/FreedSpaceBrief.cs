/*
 * Reports freed space as a raw byte count held in a double, plus display text.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class FreedSpaceBrief
    {
	    [DataMember]
	    public double FreedSpaceBytes { get; set; }

	    [DataMember]
	    public string FreedSpaceText { get; set; }
	}
}
