/*
 * Names a tenant and an entity, and validation requires both.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
	[DataContract]
	public class Office365TenantIdentifier
	{
		/// <summary>
		/// A public field rather than a property, yet still serialized as a data member.
		/// </summary>
		[DataMember]
		[Required]
		public string TenantId;

		[DataMember]
		[Required]
		public string EntityId { get; set; }

	}
}
