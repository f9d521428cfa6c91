/*
 * Carries an entity id, a portal key or username, a password and a management flag for portal
 * authentication.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.Rest.Library.Interface.POST
{
	[DataContract]
	public class PortalAuthenticationData
	{
		[DataMember]
		public string EntityId { get; set; }

		[DataMember]
		public string PortalKeyOrUsername { get; set; }

		[DataMember]
		public string PortalPassword { get; set; }

		[DataMember]
		public bool AllowManagement { get; set; }
	}
}
