/*
 * Checks that a network backup location can be reached. The UNC path is normalised and validated,
 * then connected with the location's credentials, and finally the folder must exist. Validation
 * failures become a resource-string message, and connection failures become an error-code message
 * that carries the path, domain and user joined by |^|. Authentication runs under a process-wide
 * lock and retries for some result codes.
 */
namespace Lannoto.Providers.DriveManagement
{
	using Lannoto.Base.Drives.Internal;
	using Lannoto.Base.Errors;
	using Lannoto.Base.IO;
	using static Lannoto.Base.IO.Paths;
	using Lannoto.Common.Tracing;
	using Lannoto.Contracts.Interfaces.DriveManagement;
	using Lannoto.Vmb.SharedContracts.Data.Config;
	using System;
	using System.ComponentModel;
	using System.Threading;
	using StringResources = Lannoto.Resources.Strings;

	public class NetworkBackupLocationPreparer : IBackupLocationPreparer
	{
		/// <summary>
		/// Static, so authentication is serialised across every instance in the process, not just
		/// within one preparer.
		/// </summary>
		private static readonly object networkLock = new object();

		public void Prepare(BackupLocation backupLocation)
		{
			// Only network locations are accepted; any other type, or null, throws
			// ArgumentException.
			var networkBackupLocation = backupLocation as NetworkBackupLocation
				?? throw new ArgumentException("Backup location is not of type Network");

			try
			{
				this.CheckAndAuthenticateNetwork(networkBackupLocation);
			}
			catch (Exception ex)
			{
				Tracer.Debug("Failed to Verify Network Path. Could not prepare backup location", ex, this, "Prepare");
				throw;
			}
		}

		private void CheckAndAuthenticateNetwork(NetworkBackupLocation networkLocation)
		{
			// This writes the trailing-slash-free path back onto the location object itself, so
			// the caller's location sees the change.
			networkLocation.UncPath = BasicPathOps.RemoveSlash(networkLocation.UncPath);

			try
			{
				Tracer.Debug("Validating network location UNC path", this, "CheckAndAuthenticateNetwork");
				if (!BasicPathOps.IsNetworkLocation(networkLocation.UncPath) || networkLocation.UncPath == "" ||
					networkLocation.UncPath.IndexOfAny(System.IO.Path.GetInvalidPathChars()) > 0)
				{
					throw new Exception(StringResources.StringResources.DirectDriveProvider_VerifyNetworkPath_The_network_path_entered_is_invalid);
				}
			}
			catch
			{
				// Any exception in validation, including one from the path check itself, is
				// replaced by the same invalid-path message.
				throw new Exception(StringResources.StringResources.DirectDriveProvider_VerifyNetworkPath_The_network_path_entered_is_invalid);
			}

			this.AuthenticateNetworkPath(networkLocation);

			// A successful connection is not enough on its own: the share folder must also exist.
			if (!FolderOp.Exists(networkLocation.UncPath))
			{
				throw new Exception("ALTERR_DRIVEPROVIDER_001" + "|^|" + networkLocation.UncPath);
			}
		}

		private void AuthenticateNetworkPath(NetworkBackupLocation netLocation)
		{
			lock (networkLock)
			{
				int numRetries = 5;
				while (true)
				{
					Tracer.Debug($"Attempting to authenticate to: {netLocation.UncPath} on domain: {netLocation.Credential.Domain} with user: {((UserAccountCredential)netLocation.Credential).Username}", this, "AuthenticateNetworkPath");
					// The credential is cast to UserAccountCredential for the user name and
					// password, so any other credential type throws InvalidCastException.
					int rc = StatelessUncConnection.NetUseWithCredentials(netLocation.UncPath, ((UserAccountCredential)netLocation.Credential).Username, netLocation.Credential.Domain, ((UserAccountCredential)netLocation.Credential).Password);
					Tracer.Debug($"Result code: {rc}", this, "AuthenticateNetworkPath");

					numRetries--;
					// The counter starts at 5 and drops on every attempt, so the fifth failing
					// attempt throws. That allows up to five attempts with four 5-second waits.
					if (rc != 0 && numRetries < 1)
					{
						Tracer.Debug("Too many retries, giving up", this, "AuthenticateNetworkPath");
						throw new Exception("ALTERR_HARD_DRIVE_027|^|" + netLocation.UncPath + "|^|" + netLocation.Credential.Domain + "|^|" + ((UserAccountCredential)netLocation.Credential).Username, new Exception(Win32Error.NormalizeException(new Win32Exception(rc))));
					}

					switch (rc)
					{
						case 0:
							Tracer.Debug("Authenticated", this, "AuthenticateNetworkPath");
							return;
						// This code is retried after the wait with no other action.
						case 64:
							break;
						case 1219:
							// For this code, any existing connection to the path is deleted before
							// retrying.
							Tracer.Debug("Attempting to delete any existing connections", this, "AuthenticateNetworkPath");
							StatelessUncConnection.NetUseDelete(netLocation.UncPath);
							break;
						default:
							// Any other non-zero code fails at once, with the Win32 error text as
							// the inner exception.
							throw new Exception("ALTERR_HARD_DRIVE_027|^|" + netLocation.UncPath + "|^|" + netLocation.Credential.Domain + "|^|" + ((UserAccountCredential)netLocation.Credential).Username, new Exception(Win32Error.NormalizeException(new Win32Exception(rc))));
					}

					Tracer.Debug("Waiting....", this, "AuthenticateNetworkPath");
					Thread.Sleep(5000);
				}
			}
		}
	}
}
