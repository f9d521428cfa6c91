/*
 * Window layout state; the lowercase property names become the serialized keys as written, and
 * width and height are strings.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto {
	[DataContract]
	public class WindowBrief {
		[DataMember]
		public bool cmc { get; set; }

		[DataMember]
		public string width { get; set; }

		[DataMember]
		public string height { get; set; }

		[DataMember]
		public bool maximised { get; set; }
	}
}
