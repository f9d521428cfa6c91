namespace Lannoto.Store.Services.Contracts
{
    using System;

    using Lannoto.Store.Contracts.Locations;

    /// <summary>
    /// Contract for StoreAdminService service
    /// </summary>
    public interface IStoreAdminService
    {
		/// <summary>
		/// List the LTR backup locations.
		/// </summary>
		BackupLocation[] ListBackupLocations();

		/// <summary>
		/// Insert or update an LTR backup location. (By Id)
		/// </summary>
		void UpsertBackupLocation(BackupLocation backupLocation);

		/// <summary>
		/// Delete an LTR backup location.
		/// </summary>
		/// <param name="backupLocationId">The backup location's id.</param>
		/// <returns><c>True</c> when it was possible to delete the backup location; otherwise <c>false</c>.</returns>
		bool DeleteBackupLocation(Guid backupLocationId);

		/// <summary>
		/// Get the StoreServiceId of the StoreAdminService.
		/// We need this before we can get a connection to the store service,
		/// that's why we need this method here.
		/// </summary>
		Guid GetStoreServiceId();
	}
}
