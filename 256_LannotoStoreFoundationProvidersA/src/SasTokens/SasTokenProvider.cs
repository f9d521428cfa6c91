/*
 * Manages the stored access policies on the Azure blob containers and tables that hold a realm's
 * or an entity's backup data, and issues SAS tokens bound to those policies. Every public method
 * builds an AzureRealmSession over the AzureStorageSession created in the constructor. It then
 * picks either the realm's data container, files table and entity map table, or an entity's info
 * container, and hands them to private helpers. Each helper reads the resource's full permission
 * set, changes the named policy and writes the whole set back. The tokens name a policy instead of
 * embedding permissions, so a later extend or delete of that policy changes or revokes tokens
 * already handed out.
 */
using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Providers.Azure.Helpers;
using Lannoto.Store.Foundation.Providers.Azure.Session;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Storage.Blob;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Lannoto.Store.Foundation.Providers.Azure.SasTokens
{
	/// <summary>
	/// Creates and manages access policies and SAS tokens for realm and entity resources.
	/// </summary>
	internal class SasTokenProvider : ISasTokenProvider
	{
		/// <summary>
		/// Permissions given only to newly created blob policies; extending an existing policy
		/// changes its expiry and leaves its permissions as they were.
		/// </summary>
		private const SharedAccessBlobPermissions blobBackupPermissions =
			SharedAccessBlobPermissions.Read | SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Delete |
			SharedAccessBlobPermissions.List | SharedAccessBlobPermissions.Create;

		/// <summary>
		/// Table counterpart of the blob permission set, used only when a table policy is first
		/// created.
		/// </summary>
		private const SharedAccessTablePermissions tableBackupPermissions =
			SharedAccessTablePermissions.Query | SharedAccessTablePermissions.Add |
			SharedAccessTablePermissions.Update | SharedAccessTablePermissions.Delete;

		private readonly AzureBackupLocation backupLocation;
		private readonly AzureCommon azureCommon;
		private readonly AzureStorageSession azureSession;

		public SasTokenProvider(AzureBackupLocation backupLocation, AzureCommon azureCommon)
		{
			this.backupLocation = backupLocation ?? throw new ArgumentNullException(nameof(backupLocation));
			// Unlike backupLocation, azureCommon is stored without a null check and passed on to
			// every session.
			this.azureCommon = azureCommon;
			// Built once and shared; each public call builds a fresh realm session on top of it.
			azureSession = new AzureStorageSession(this.backupLocation, azureCommon);
		}

		#region Blob container policies

		/// <summary>
		/// Reads the container's permissions from the service on every call and matches the policy
		/// name exactly.
		/// </summary>
		private bool AccessPolicyExists(CloudBlobContainer blobContainer, string policyName)
		{
			return blobContainer.GetPermissions().SharedAccessPolicies.ContainsKey(policyName);
		}

		/// <summary>
		/// Returns true when an existing policy was extended and false when a new one was created.
		/// Either way the expiry becomes now plus sasTokenTime, e.g. 2 hours requested at 10:00 UTC
		/// gives 12:00 UTC.
		/// </summary>
		private bool CreateOrExtendPolicy(CloudBlobContainer blobContainer, TimeSpan sasTokenTime, string policyName)
		{
			var permissions = blobContainer.GetPermissions();
			if (permissions.SharedAccessPolicies.TryGetValue(policyName, out var policy))
			{
				policy.SharedAccessExpiryTime = DateTime.UtcNow.Add(sasTokenTime);
				// The whole permission set is written back, so other policies already on the
				// container survive the update.
				blobContainer.SetPermissions(permissions);
				Tracer.Info("Extended access policy for " + blobContainer.Name, this, nameof(CreateOrExtendPolicy));
				return true;
			}

			// No start time is set, so the policy limits only the expiry and the permissions.
			var newPolicy = new SharedAccessBlobPolicy
			{
				Permissions = blobBackupPermissions,
				SharedAccessExpiryTime = DateTime.UtcNow.Add(sasTokenTime)
			};
			permissions.SharedAccessPolicies[policyName] = newPolicy;
			blobContainer.SetPermissions(permissions);
			Tracer.Info("Created access policy for " + blobContainer.Name, this, nameof(CreateOrExtendPolicy));
			return false;
		}

		/// <summary>
		/// Unlike CreateOrExtendPolicy, a missing policy yields false and nothing is written to the
		/// service.
		/// </summary>
		private bool ExtendAccessPolicy(CloudBlobContainer blobContainer, TimeSpan sasTokenTime, string policyName)
		{
			var permissions = blobContainer.GetPermissions();
			if (permissions.SharedAccessPolicies.TryGetValue(policyName, out var policy))
			{
				policy.SharedAccessExpiryTime = DateTime.UtcNow.Add(sasTokenTime);
				blobContainer.SetPermissions(permissions);
				Tracer.Info("Extended access policy for " + blobContainer.Name, this, nameof(ExtendAccessPolicy));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Remove returns false when the name is absent, and in that case the permissions are not
		/// written back.
		/// </summary>
		private bool DeleteAccessPolicy(CloudBlobContainer blobContainer, string policyName)
		{
			var permissions = blobContainer.GetPermissions();
			if (permissions.SharedAccessPolicies.Remove(policyName))
			{
				blobContainer.SetPermissions(permissions);
				Tracer.Info("Removed Access policy for " + blobContainer.Name, this, nameof(DeleteAccessPolicy));
				return true;
			}
			return false;
		}

		#endregion

		#region Table policies

		private bool AccessPolicyExists(CloudTable table, string policyName)
		{
			return table.GetPermissions().SharedAccessPolicies.ContainsKey(policyName);
		}

		/// <summary>
		/// Same create-or-extend contract as the blob overload, with the same true-for-extended and
		/// false-for-created result.
		/// </summary>
		private bool CreateOrExtendPolicy(CloudTable table, TimeSpan sasTokenTime, string policyName)
		{
			var permissions = table.GetPermissions();
			if (permissions.SharedAccessPolicies.TryGetValue(policyName, out var policy))
			{
				policy.SharedAccessExpiryTime = DateTime.UtcNow.Add(sasTokenTime);
				table.SetPermissions(permissions);
				Tracer.Info("Extended access policy for " + table.Name, this, nameof(CreateOrExtendPolicy));
				return true;
			}

			var newPolicy = new SharedAccessTablePolicy
			{
				Permissions = tableBackupPermissions,
				SharedAccessExpiryTime = DateTime.UtcNow.Add(sasTokenTime)
			};
			// Add cannot meet a duplicate key here, because an existing name already returned
			// through the TryGetValue branch.
			permissions.SharedAccessPolicies.Add(policyName, newPolicy);
			table.SetPermissions(permissions);
			Tracer.Info("Created access policy for " + table.Name, this, nameof(CreateOrExtendPolicy));
			return false;
		}

		private bool ExtendAccessPolicy(CloudTable table, TimeSpan sasTokenTime, string policyName)
		{
			var permissions = table.GetPermissions();
			if (permissions.SharedAccessPolicies.TryGetValue(policyName, out var policy))
			{
				policy.SharedAccessExpiryTime = DateTime.UtcNow.Add(sasTokenTime);
				table.SetPermissions(permissions);
				Tracer.Info("Extended access policy for " + table.Name, this, nameof(ExtendAccessPolicy));
				return true;
			}
			return false;
		}

		private bool DeleteAccessPolicy(CloudTable table, string policyName)
		{
			var permissions = table.GetPermissions();
			if (permissions.SharedAccessPolicies.Remove(policyName))
			{
				table.SetPermissions(permissions);
				Tracer.Info("Removed Access policy for " + table.Name, this, nameof(DeleteAccessPolicy));
				return true;
			}
			return false;
		}

		#endregion

		#region Realm

		/// <summary>
		/// The three checks are separate permission reads, one per resource, and the dictionary
		/// always holds all three keys.
		/// </summary>
		public IDictionary<RealmResource, bool> CheckRealmBackupAccessPolicyExists(Guid realmId, string accessPolicyName)
		{
			Tracer.Info($"Checking access policy existence for realm {realmId}.", this, nameof(CheckRealmBackupAccessPolicyExists));
			var realmSession = new AzureRealmSession(azureSession, realmId, azureCommon);
			return new Dictionary<RealmResource, bool>
			{
				{ RealmResource.DataContainer, AccessPolicyExists(realmSession.DataContainer, accessPolicyName) },
				{ RealmResource.FilesTable, AccessPolicyExists(realmSession.FilesTable, accessPolicyName) },
				{ RealmResource.EntityMapTable, AccessPolicyExists(realmSession.EntityMapTable, accessPolicyName) }
			};
		}

		/// <summary>
		/// Policies are saved on all three resources before any token is built, so each token
		/// refers to a policy that already exists.
		/// </summary>
		public IDictionary<RealmResource, string> GenerateRealmBackupSasTokens(Guid realmId, TimeSpan sasTokenTime, string accessPolicyName)
		{
			Tracer.Info($"Generating entity SAS token for realm {realmId}, with time interval" + " " + StringUtilities.FormatTimeSpanAsHumanReadable(sasTokenTime), this, nameof(GenerateRealmBackupSasTokens));
			var realmSession = new AzureRealmSession(azureSession, realmId, azureCommon);

			CreateOrExtendPolicy(realmSession.DataContainer, sasTokenTime, accessPolicyName);
			Tracer.Info("Saved access policy for the data container " + realmSession.DataContainer.Name, this, nameof(GenerateRealmBackupSasTokens));
			CreateOrExtendPolicy(realmSession.EntityMapTable, sasTokenTime, accessPolicyName);
			Tracer.Info("Saved access policy for the table " + realmSession.EntityMapTable.Name, this, nameof(GenerateRealmBackupSasTokens));
			CreateOrExtendPolicy(realmSession.FilesTable, sasTokenTime, accessPolicyName);
			Tracer.Info("Saved access policy for the table " + realmSession.FilesTable.Name, this, nameof(GenerateRealmBackupSasTokens));

			// Passing null as the ad-hoc policy means each token's permissions and expiry come
			// only from the stored policy named accessPolicyName.
			var entityMapToken = realmSession.EntityMapTable.GetSharedAccessSignature(null, accessPolicyName);
			var filesToken = realmSession.FilesTable.GetSharedAccessSignature(null, accessPolicyName);
			var dataToken = realmSession.DataContainer.GetSharedAccessSignature(null, accessPolicyName);
			Tracer.Info("Obtained SAS tokens for all realm resources", this, nameof(GenerateRealmBackupSasTokens));

			// Each value is the resource URI with its token appended; if a Uri is null, the value
			// is the token alone.
			return new Dictionary<RealmResource, string>
			{
				{ RealmResource.DataContainer, realmSession.DataContainer.Uri?.ToString() + dataToken },
				{ RealmResource.FilesTable, realmSession.FilesTable.Uri?.ToString() + filesToken },
				{ RealmResource.EntityMapTable, realmSession.EntityMapTable.Uri?.ToString() + entityMapToken }
			};
		}

		/// <summary>
		/// Resources are extended in the order data container, entity map table, files table.
		/// Because of &amp;&amp;, once one lacks the policy the later ones are not touched, and the
		/// result is true only when all three were extended.
		/// </summary>
		public bool ExtendRealmAccessPolicies(Guid realmId, TimeSpan sasTokenTime, string accessPolicyName)
		{
			var realmSession = new AzureRealmSession(azureSession, realmId, azureCommon);
			bool result = ExtendAccessPolicy(realmSession.DataContainer, sasTokenTime, accessPolicyName);
			Tracer.Info("Extended access policy for the data container " + realmSession.DataContainer.Name, this, nameof(ExtendRealmAccessPolicies));
			result = result && ExtendAccessPolicy(realmSession.EntityMapTable, sasTokenTime, accessPolicyName);
			Tracer.Info("Extended access policy for the table " + realmSession.EntityMapTable.Name, this, nameof(ExtendRealmAccessPolicies));
			result = result && ExtendAccessPolicy(realmSession.FilesTable, sasTokenTime, accessPolicyName);
			Tracer.Info("Extended access policy for the table " + realmSession.FilesTable.Name, this, nameof(ExtendRealmAccessPolicies));
			return result;
		}

		public bool DeleteRealmAccessPolicies(Guid realmId, string accessPolicyName)
		{
			Tracer.Info($"Deleting access policies for realm {realmId}", this, nameof(DeleteRealmAccessPolicies));
			var realmSession = new AzureRealmSession(azureSession, realmId, azureCommon);
			// Unlike extending, a missing policy on an earlier resource does not stop deletion of
			// the later ones; the result is true only if all three were removed.
			bool result = DeleteAccessPolicy(realmSession.DataContainer, accessPolicyName);
			Tracer.Info("Extended access policy for the data container " + realmSession.DataContainer.Name, this, nameof(DeleteRealmAccessPolicies));
			result = DeleteAccessPolicy(realmSession.EntityMapTable, accessPolicyName) && result;
			Tracer.Info("Extended access policy for the table " + realmSession.EntityMapTable.Name, this, nameof(DeleteRealmAccessPolicies));
			result = DeleteAccessPolicy(realmSession.FilesTable, accessPolicyName) && result;
			Tracer.Info("Extended access policy for the table " + realmSession.FilesTable.Name, this, nameof(DeleteRealmAccessPolicies));
			return result;
		}

		#endregion

		#region Entity

		/// <summary>
		/// With allowResourceCreation the container comes from an entity session. Otherwise only a
		/// reference is built from the computed container name, with no call to the service until
		/// the permissions are read.
		/// </summary>
		public bool CheckEntityAccessPolicyExists(Guid realmId, EntityIdentifier entity, string accessPolicyName, bool allowResourceCreation)
		{
			Tracer.Info($"Checking for the existence of the access policy for entity {entity}", this, nameof(CheckEntityAccessPolicyExists));
			var realmSession = new AzureRealmSession(azureSession, realmId, azureCommon);
			CloudBlobContainer infoContainer;
			if (allowResourceCreation)
			{
				Tracer.Info("Creating entity session", this, nameof(CheckEntityAccessPolicyExists));
				infoContainer = realmSession.GetEntitySession(entity, CancellationToken.None).InfoContainer;
			}
			else
			{
				// The container name is derived from the realm id and entity, so both branches
				// address the same info container.
				var containerName = BlobContainerNameProvider.GetInfoContainerName(realmSession.RealmId, entity);
				infoContainer = realmSession.StorageSession.BlobClient.GetContainerReference(containerName);
			}
			return AccessPolicyExists(infoContainer, accessPolicyName);
		}

		/// <summary>
		/// Uses the same two-way container lookup as CheckEntityAccessPolicyExists and then creates
		/// or extends the policy on that container.
		/// </summary>
		public string GenerateEntitySasToken(Guid realmId, EntityIdentifier entity, TimeSpan sasTokenTime, string accessPolicyName, bool allowResourceCreation)
		{
			Tracer.Info($"Generating entity SAS token for entity {entity}, with time interval" + " " + StringUtilities.FormatTimeSpanAsHumanReadable(sasTokenTime), this, nameof(GenerateEntitySasToken));
			var realmSession = new AzureRealmSession(azureSession, realmId, azureCommon);
			CloudBlobContainer infoContainer;
			if (allowResourceCreation)
			{
				Tracer.Info("Creating entity session", this, nameof(GenerateEntitySasToken));
				infoContainer = realmSession.GetEntitySession(entity, CancellationToken.None).InfoContainer;
			}
			else
			{
				var containerName = BlobContainerNameProvider.GetInfoContainerName(realmSession.RealmId, entity);
				infoContainer = realmSession.StorageSession.BlobClient.GetContainerReference(containerName);
			}

			// A true result means an existing policy got a new expiry and false means a new policy
			// was saved; both paths then issue a token.
			if (CreateOrExtendPolicy(infoContainer, sasTokenTime, accessPolicyName))
			{
				Tracer.Info("Extended access policy for the data container " + infoContainer.Name, this, nameof(GenerateEntitySasToken));
			}
			else
			{
				Tracer.Info("Saved access policy for the data container " + infoContainer.Name, this, nameof(GenerateEntitySasToken));
			}

			// The token takes its permissions and expiry only from the stored policy and is
			// returned appended to the container URI.
			return infoContainer.Uri?.ToString() + infoContainer.GetSharedAccessSignature(null, accessPolicyName);
		}

		/// <summary>
		/// Always builds the container reference directly, with no entity session, and never
		/// creates the policy; it returns false when the policy is absent.
		/// </summary>
		public bool ExtendEntityAccessPolicy(Guid realmId, EntityIdentifier entity, TimeSpan sasTokenTime, string accessPolicyName)
		{
			Tracer.Info($"Extending access policy for entity {entity}, with time interval" + " " + StringUtilities.FormatTimeSpanAsHumanReadable(sasTokenTime), this, nameof(ExtendEntityAccessPolicy));
			var realmSession = new AzureRealmSession(azureSession, realmId, azureCommon);
			var containerName = BlobContainerNameProvider.GetInfoContainerName(realmId, entity);
			var infoContainer = realmSession.StorageSession.BlobClient.GetContainerReference(containerName);
			return ExtendAccessPolicy(infoContainer, sasTokenTime, accessPolicyName);
		}

		/// <summary>
		/// Returns false when the info container has no policy with this name, leaving the
		/// container unchanged.
		/// </summary>
		public bool DeleteEntityAccessPolicy(Guid realmId, EntityIdentifier entity, string accessPolicyName)
		{
			Tracer.Info($"Deleting access policy for entity {entity}", this, nameof(DeleteEntityAccessPolicy));
			var realmSession = new AzureRealmSession(azureSession, realmId, azureCommon);
			var containerName = BlobContainerNameProvider.GetInfoContainerName(realmId, entity);
			var infoContainer = realmSession.StorageSession.BlobClient.GetContainerReference(containerName);
			return DeleteAccessPolicy(infoContainer, accessPolicyName);
		}

		#endregion
	}
}
