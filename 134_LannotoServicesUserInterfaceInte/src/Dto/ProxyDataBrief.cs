/*
 * Holds proxy settings as one data contract: an integer options value, address and port, and
 * credentials sent as plain strings.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	[DataContract]
	public class ProxyDataBrief
	{
		[DataMember]
		public int Options { get; set; }
		[DataMember]
		public string Ip { get; set; }
		[DataMember]
		public int Port { get; set; }
		[DataMember]
		public string Username { get; set; }
		[DataMember]
		public string Password { get; set; }
	}
}
