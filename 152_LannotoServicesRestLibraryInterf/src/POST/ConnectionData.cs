/*
 * Data contract carrying a server address, port, domain, username and password for a connection
 * request.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters;

namespace Lannoto.Services.Rest.Library.Interface.POST
{
	[DataContract]
	public class ConnectionData
	{
		[DataMember]
		public string ServerAddress { get; set; }

		/// <summary>
		/// Kept as a string, so no numeric check or port range is enforced here.
		/// </summary>
		[DataMember]
		public string ServerPort { get; set; }

		[DataMember]
		public string Domain { get; set; }

		[DataMember]
		public string Username { get; set; }

		[DataMember]
		public string Password { get; set; }
	}
}
