/*
 * Chooses and prepares a backup location from a pool, and turns a shared local location into a
 * network location. GetActiveLocation tries the pool's locations in order through
 * PrepareBackupLocation, which picks a preparer by location type. The first location that prepares
 * without throwing is returned. GetSharedLocalBackupLocation checks the share settings and
 * replaces a LOCALHOST UNC host with a real address.
 */
namespace Lannoto.Providers.DriveManagement
{
	using System;
	using static Lannoto.Base.IO.Paths;
	using Lannoto.Common.Error;
	using Lannoto.Common.Tracing;
	using Lannoto.Contracts.Data.Exceptions;
	using Lannoto.Contracts.Interfaces.DriveManagement;
	using Lannoto.Vmb.SharedContracts.Data.Config;

	public class BackupLocationPoolManager : IBackupLocationPoolManager
	{
		private readonly IDriveProvider driveProvider;

		public BackupLocationPoolManager(IDriveProvider driveProvider)
		{
			this.driveProvider = driveProvider;
		}

		public BackupLocation GetActiveLocation(BackupLocationPool pool)
		{
			// Stays null until a location fails; the failures are collected so that, if none
			// succeed, all of their errors surface together.
			Aggregator aggregate = null;
			foreach (var location in pool.BackupLocations)
			{
				try
				{
					this.PrepareBackupLocation(location);
					return location;
				}
				catch (Exception ex)
				{
					Aggregator.Aggregate(ref aggregate, ex);
				}
			}

			Tracer.Debug("Location could not be prepared", this, "GetActiveLocation");
			Aggregator.ThrowIfAny(aggregate);
			// Fallback throw, so the method never returns without a location.
			throw new Exception("ALTERR_LOCATIONPROVIDER_001");
		}

		public void PrepareBackupLocation(BackupLocation location)
		{
			// Called outside the try, so the ArgumentException for an unknown type reaches the
			// caller unwrapped.
			var locationHandler = this.GetLocationPreparer(location.LocationType);
			// A failure on a shared location becomes a SharingException carrying the location ID;
			// any other failure is wrapped under the generic code.
			try
			{
				locationHandler.Prepare(location);
			}
			catch (Exception ex) when (location != null && location.IsLannotoShared())
			{
				throw new SharingException(
					location.ID,
					"Could not access Vellarel shared location",
					ex);
			}
			catch (Exception ex)
			{
				throw new Exception("ALTERR_LOCATIONPROVIDER_001", ex);
			}
		}

		private IBackupLocationPreparer GetLocationPreparer(LocationType locationType)
		{
			switch (locationType)
			{
				case LocationType.Local:
					return new LocalBackupLocationPreparer(this.driveProvider);
				case LocationType.Network:
					return new NetworkBackupLocationPreparer();
				case LocationType.BackupAgentDisk:
				case LocationType.Tape:
				case LocationType.SingleDisk:
				case LocationType.S3:
				case LocationType.Cloud:
					return new DummyBackupLocationPreparer();
				default:
					throw new ArgumentException("ALTERR_LOCATIONPROVIDER_006");
			}
		}

		public NetworkBackupLocation GetSharedLocalBackupLocation(LocalBackupLocation location, string agentAddress = "" )
		{
			if (string.IsNullOrEmpty(location.SharedAsPath))
			{
				throw new Exception("ALTERR_LOCATIONPROVIDER_007");
			}

			if (location.SharedAsCredentials == null)
			{
				throw new Exception("ALTERR_LOCATIONPROVIDER_008");
			}

			var uncPath = location.SharedAsPath;

			Tracer.Debug($"uncPath: {uncPath}", this, "GetSharedLocalBackupLocation");
			if (uncPath.StartsWith("\\\\LOCALHOST\\"))
			{
				if (location.ConnectedToHost == null && string.IsNullOrEmpty(agentAddress))
				{
					throw new Exception("ALTERR_LOCATIONPROVIDER_009");
				}

				if (location.ConnectedToHost == null)
				{
					uncPath = uncPath.Replace("\\\\LOCALHOST\\", "\\\\" + agentAddress + "\\");
				}
				else
				{
					uncPath = uncPath.Replace("\\\\LOCALHOST\\", "\\\\" + location.ConnectedToHost.HostAddress + "\\");
				}

				Tracer.Debug($"Resolved uncPath: {uncPath}", this, "GetSharedLocalBackupLocation");

			}

			// Keeps the local location's ID and reuses its credentials object.
			return new NetworkBackupLocation
			{
				ID = location.ID,
				UncPath = uncPath,
				Credential = location.SharedAsCredentials
			};
		}
	}
}
