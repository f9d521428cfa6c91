/*
 * Identifies an entity by type code and ID, along with its name and display name.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Cloud
{
	public class EntityDetailsBrief
	{
		public string EntityTypeCode { get; set; }

		public string Id { get; set; }

		public string Name { get; set; }

		public string DisplayName { get; set; }
	}
}
