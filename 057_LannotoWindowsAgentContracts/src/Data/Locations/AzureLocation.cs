/*
 * Cloud location reached through an Azure connection string, where the backup location id also
 * serves as its name.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Locations
{
	using System;

	using Lannoto.Store.Contracts.Locations;
	using Lannoto.WindowsAgent.Contracts.Data;

	public class AzureLocation : CloudLocationDetails
	{
		public string ConnectionString { get; set; }
		public string BackupLocationId { get; set; }

		public AzureLocation(string connectionString, string backupLocationId) :
			base(CloudLocationType.AzureConnectionString)
		{
			this.ConnectionString = connectionString;
			this.BackupLocationId = backupLocationId;
		}

		public override BackupLocation MapToSblLocation()
		{
			// Maps to the store's Azure backup location, carrying the id as Name along with the
			// connection string.
			return new AzureBackupLocation(Lannoto.Store.Contracts.BackupLocationType.Azure) { Name = this.GetLocationName(), ConnectionString = this.ConnectionString };
		}

		public override string GetLocationName()
		{
			return this.BackupLocationId;
		}

		public override void RenderTo(System.Collections.Generic.IDictionary<string, object> props)
		{
			base.RenderTo(props);
			// After the base type entry only the id is added; the connection string never goes
			// into the rendered properties.
			props.Add(nameof(this.BackupLocationId), this.BackupLocationId);
		}
	}
}
