/*
 * Computes the file and folder paths of one dedup realm from its base folder: realm-level files at
 * the top, per-entity trees under "VMs" (customer, cluster, VM) and "PMs" (customer, PM), and
 * shared data files under "Data". Folder getters nest, so each VM path is built through
 * GetVmFolder, GetClusterFolder and GetCustomerFolder, with argument checks at each level.
 * Timestamped names embed the time as yyyyMMdd'T'HHmmssK. Every method taking a timestamp, apart
 * from the two config-filename builders, rejects a DateTime whose Kind is not Utc. The
 * EntityIdentifier overloads route through GetEntityFolder, which picks the VM or PM tree by the
 * identifier's runtime type.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Lannoto.Base.IO;
using Lannoto.Resources.Strings;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;

using EntityTypes = Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased.EntityIdentifier.EntityTypes;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers {
	public class RealmPathProvider {

		/// <summary>
		/// Root of every path produced here; stored as given, without checks.
		/// </summary>
		public readonly string RealmBasePath;
		public readonly IFileLockerPathProvider FileLockerPathProvider;

		public RealmPathProvider(string realmFolder) {
			this.RealmBasePath = realmFolder;
			// This reads LocksFolder, which combines RealmBasePath, so RealmBasePath must be
			// assigned on the line before. The "{0}.lock" pattern is handed to the provider along
			// with both folders.
			this.FileLockerPathProvider = new FileLockerPathProviderSeparateFolder(this.RealmBasePath, this.LocksFolder, "{0}.lock");
		}

		public string BloatedPath { get { return Paths.Combine(this.RealmBasePath, "bloated"); } }
		public string BloatedThresholdPath { get { return Paths.Combine(this.RealmBasePath, @"RealmLimits.altj"); } }
		public string BlockSizeParametersPath { get { return Paths.Combine(this.RealmBasePath, @"BlockSizeParameters.dat"); } }
		
		public string RealmDetailsPath { get { return Paths.Combine(this.RealmBasePath, @"Realm.altj"); } }

		public string VmsFolder { get { return Paths.Combine(this.RealmBasePath, "VMs"); } }
		public string LocksFolder { get { return Paths.Combine(this.RealmBasePath, "Locks"); } }



		#region Customer stuff

		public string GetCustomerFolder(string customerId) {
			if (customerId != null) {
				// A null customer maps to the "Default" folder. An explicit empty id, or "Default"
				// in any letter case, is rejected so that a named customer never lands in that
				// folder.
				if (customerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(customerId, "Default")) {
					throw new ArgumentException(nameof(customerId));
				}
			}
			return Paths.Combine(this.VmsFolder, customerId != null ? string.Format("{0}", customerId) : "Default");
		}

		/// <summary>
		/// Same rule as above, but the parent folder is chosen by entity type, so PMs get PMs then
		/// customer; GetPmFolder relies on this.
		/// </summary>
		public string GetCustomerFolder(EntityTypes entityType, string customerId) {
			if (customerId != null) {
				if (customerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(customerId, "Default")) {
					throw new ArgumentException(nameof(customerId));
				}
			}
			return Paths.Combine(this.GetEntityTypeFolder(entityType), customerId != null ? string.Format("{0}", customerId) : "Default");
		}

		public string GetClusterFolder(string customerId, string clusterId) {
			// The cluster id is mandatory even though the customer id may be null.
			if (string.IsNullOrEmpty(clusterId)) {
				throw new ArgumentException("Cluster ID is required", nameof(clusterId));
			}
			return Paths.Combine(this.GetCustomerFolder(customerId), string.Format("{0}", clusterId));
		}

		public string GetVmFolder(string customerId, string clusterId, string vmId) {
			// Checks run innermost first, so an empty vmId fails here before clusterId or
			// customerId are examined.
			if (string.IsNullOrEmpty(vmId)) {
				throw new ArgumentException("VM ID is required", nameof(vmId));
			}
			return Paths.Combine(this.GetClusterFolder(customerId, clusterId), string.Format("{0}", vmId));
		}

		public string GetMapDbPath(string customerId, string clusterId, string vmId, DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			// The K specifier writes "Z" for a UTC value, so the name has the form
			// MapYYYYMMDDTHHMMSSZ.altdb.altc. The UTC check keeps every name in that form.
			return Paths.Combine(
				this.GetVmFolder(customerId, clusterId, vmId),
				string.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb.altc", timestamp)
			);
		}

		public string GetPartialMapDbPath(string customerId, string clusterId, string vmId, DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			return Paths.Combine(
				this.GetVmFolder(customerId, clusterId, vmId),
				string.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}.altdb.altc", timestamp)
			);
		}

		public string GetInterimDbPath(string customerId, string clusterId, string vmId, DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			// Interim names differ from map names only by the "i" before the extension, as in
			// Map…Zi.altdb.altc.
			return Paths.Combine(
				this.GetVmFolder(customerId, clusterId, vmId),
				string.Format("Map{0:yyyyMMdd'T'HHmmssK}i.altdb.altc", timestamp)
			);
		}

		public string GetPartialInterimDbPath(string customerId, string clusterId, string vmId, DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			return Paths.Combine(
				this.GetVmFolder(customerId, clusterId, vmId),
				string.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}i.altdb.altc", timestamp)
			);
		}

		/// <summary>
		/// File-name-only counterparts of the four path methods above, without the ".altc" suffix
		/// that the stored files carry.
		/// </summary>
		public static string GetMapDbUncompressedFilename(DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			return string.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb", timestamp);
		}

		public static string GetPartialMapDbUncompressedFilename(DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			return string.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}.altdb", timestamp);
		}

		public static string GetInterimDbUncompressedFilename(DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			return string.Format("Map{0:yyyyMMdd'T'HHmmssK}i.altdb", timestamp);
		}


		public static string GetPartialInterimDbUncompressedFilename(DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			return string.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}i.altdb", timestamp);
		}

		public string GetLifetimeDbPath(string customerId, string clusterId, string vmId) {
			return Paths.Combine(
				this.GetVmFolder(customerId, clusterId, vmId),
				"Lifetime.altdb.altc"
			);
		}

		public static string LifetimeDbUncompressedFilename => "Lifetime.altdb";

		/// <summary>
		/// Neither config-name builder checks Kind. GetVmConfigPath and GetEntityConfigPath check
		/// it before calling GetVmConfigFilename.
		/// </summary>
		public static string GetVmConfigUncompressedFilename(string cfgId, DateTime timestamp) {
			return string.Format("Cfg{0:yyyyMMdd'T'HHmmssK}_{1}.bin", timestamp, cfgId);
		}

		public static string GetVmConfigFilename(string cfgId, DateTime timestamp) {
			return string.Format("Cfg{0:yyyyMMdd'T'HHmmssK}_{1}.bin.altc", timestamp, cfgId);
		}

		public string GetVmConfigFolder(string customerId, string clusterId, string vmId) {
			return Paths.Combine(
				this.GetVmFolder(customerId, clusterId, vmId),
				"cfg"
			);
		}

		public string GetVmConfigPath(string customerId, string clusterId, string vmId, string cfgId, DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			return Paths.Combine(
				this.GetVmConfigFolder(customerId, clusterId, vmId),
				GetVmConfigFilename(cfgId, timestamp)
			);
		}


		/// <summary>
		/// The locked variant below only appends ".locked" to this path.
		/// </summary>
		public string GetBackupDataPath(string customerId, string clusterId, string vmId) {
			return Paths.Combine(
				this.GetVmFolder(customerId, clusterId, vmId),
				FileAndFolderNames.BackupDataDbFileName
			);
		}

		public string GetLockedBackupDataPath(string customerId, string clusterId, string vmId) {
			return GetBackupDataPath(customerId, clusterId, vmId) + ".locked";
		}

		public string GetLastSuccessfulBackupInfoPath(string customerId, string clusterId, string vmId) {
			return Paths.Combine(
				this.GetVmFolder(customerId, clusterId, vmId),
				"LastSuccessful.altj"
			);
		}

		#endregion Customer stuff



		#region PM stuff

		public string PmsFolder { get { return Paths.Combine(this.RealmBasePath, "PMs"); } }

		/// <summary>
		/// PMs have no cluster level: the path is PMs, then the customer (null gives Default), then
		/// pmId.
		/// </summary>
		private string GetPmFolder(string customerId, string pmId) {
			if (string.IsNullOrEmpty(pmId)) {
				throw new ArgumentException("PM ID is required", nameof(pmId));
			}
			return Paths.Combine(this.GetCustomerFolder(EntityTypes.PhysicalMachine, customerId), string.Format("{0}", pmId));
		}

		/// <summary>
		/// Builds the entity's folder plus the payload's Filename with ".altc" appended; the
		/// uncompressed variant below omits the suffix.
		/// </summary>
		public string GetCustomFilePath(EntityCustomPayload entityCustom) {
			return Paths.Combine(
				this.GetEntityFolder(entityCustom.Entity),
				entityCustom.Filename + ".altc"
			);
		}

		public string GetUncompressedCustomFilePath(EntityCustomPayload entityCustom) {
			return Paths.Combine(
				this.GetEntityFolder(entityCustom.Entity),
				entityCustom.Filename
			);
		}

		/// <summary>
		/// Get a path to a map db file
		/// </summary>
		/// <exception cref="ArgumentException"><paramref name="timestamp" /> is not UTC</exception>
		public string GetMapDbPath(EntityIdentifier entity, DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			// For a VM entity this gives the same path as the id-based overload, because
			// GetEntityFolder returns GetVmFolder for the VM's ids.
			return Paths.Combine(
				this.GetEntityFolder(entity),
				string.Format("Map{0:yyyyMMdd'T'HHmmssK}.altdb.altc", timestamp)
			);
		}

		/// <summary>
		/// Get a path to a partial map db file
		/// </summary>
		/// <exception cref="ArgumentException"><paramref name="timestamp" /> is not UTC</exception>
		public string GetPartialMapDbPath(EntityIdentifier entity, DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			return Paths.Combine(
				this.GetEntityFolder(entity),
				string.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}.altdb.altc", timestamp)
			);
		}

		/// <summary>
		/// Get a path to an interim map db file
		/// </summary>
		/// <exception cref="ArgumentException"><paramref name="timestamp" /> is not UTC</exception>
		public string GetInterimDbPath(EntityIdentifier entity, DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			return Paths.Combine(
				this.GetEntityFolder(entity),
				string.Format("Map{0:yyyyMMdd'T'HHmmssK}i.altdb.altc", timestamp)
			);
		}

		/// <summary>
		/// Get a path to a partial interim map db file
		/// </summary>
		/// <exception cref="ArgumentException"><paramref name="timestamp" /> is not UTC</exception>
		public string GetPartialInterimDbPath(EntityIdentifier entity, DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			return Paths.Combine(
				this.GetEntityFolder(entity),
				string.Format("PartialMap{0:yyyyMMdd'T'HHmmssK}i.altdb.altc", timestamp)
			);
		}

		public string GetLifetimeDbPath(EntityIdentifier entity) {
			return Paths.Combine(
				this.GetEntityFolder(entity),
				"Lifetime.altdb.altc"
			);
		}

		public string GetBackupDataPath(EntityIdentifier entity) {
			// Only VM entities pass; any other type throws NotSupportedException, and
			// GetLockedBackupDataPath(entity) inherits that.
			if (entity is VirtualMachineIdentifier) {
				return Paths.Combine(
					this.GetEntityFolder(entity),
					FileAndFolderNames.BackupDataDbFileName
				);
			}
			// PMs do not have a backup data file.
			throw new NotSupportedException($"Entity type: {entity}");
		}

		public string GetEntityFolder(EntityIdentifier entity) {
			// Dispatches on runtime type; any EntityIdentifier subtype other than these two throws
			// NotSupportedException.
			if (entity is VirtualMachineIdentifier vm) {
				return GetVmFolder(vm.CustomerId, vm.ClusterId, vm.VmId);
			}
			else if (entity is PhysicalMachineIdentifier pm) {
				return GetPmFolder(pm.CustomerId, pm.PmId);
			}
			else {
				throw new NotSupportedException("Entity type: " + entity.GetType().Name);
			}
		}

		public string GetEntityTypeFolder(EntityTypes entityType) {
			// Maps the enum to its top-level tree; values other than VirtualMachine and
			// PhysicalMachine throw.
			switch (entityType) {
			case EntityTypes.VirtualMachine: return this.VmsFolder;
			case EntityTypes.PhysicalMachine: return this.PmsFolder;
			default:
				throw new NotSupportedException($"Unrecognised entity type {entityType}");
			}
		}

		public string GetLastSuccessfulBackupInfoPath(EntityIdentifier entity) {
			return Paths.Combine(
				this.GetEntityFolder(entity),
				"LastSuccessful.altj"
			);
		}

		public string GetLockedBackupDataPath(EntityIdentifier entity) {
			return GetBackupDataPath(entity) + ".locked";
		}

		/// <summary>
		/// Get a path to an entity config file
		/// </summary>
		/// <exception cref="ArgumentException"><paramref name="timestamp" /> is not UTC</exception>
		public string GetEntityConfigPath(EntityIdentifier entity, string cfgId, DateTime timestamp) {
			if (timestamp.Kind != DateTimeKind.Utc) {
				throw new ArgumentException("Timestamp must be in UTC", nameof(timestamp));
			}
			// Config files for either entity type use the Cfg naming of GetVmConfigFilename,
			// inside a cfg subfolder of the entity folder.
			return Paths.Combine(
				this.GetEntityConfigFolder(entity),
				GetVmConfigFilename(cfgId, timestamp)
			);
		}

		public string GetEntityConfigFolder(EntityIdentifier entity) {
			return Paths.Combine(
				this.GetEntityFolder(entity),
				"cfg"
			);
		}

		#endregion PM stuff



		public string DataFolder { get { return Paths.Combine(this.RealmBasePath, "Data"); } }

		public string TrackingFilePath { get { return Paths.Combine(this.DataFolder, "Tracking.alttr"); } }

		public string GetRawDataFilePath(long rawDataFileId) {
			// D3 pads to at least three digits: id 7 gives D007.altrdf and id 1234 gives
			// D1234.altrdf.
			return Paths.Combine(this.DataFolder, string.Format("D{0:D3}.altrdf", rawDataFileId));
		}
		public string GetFreeSpaceDbPath(int rawDataFileId) {
			// Uses the same padding, so id 7 gives FS007.altdb.altc. The id here is int, while
			// GetRawDataFilePath takes long.
			return Paths.Combine(this.DataFolder, string.Format("FS{0:D3}.altdb.altc", rawDataFileId));
		}

		public static string GetFreeSpaceDbUncompressedFilename(int rawDataFileId) {
			return string.Format("FS{0:D3}.altdb", rawDataFileId);
		}

		public string BlackListDbPath { get { return Paths.Combine(this.DataFolder, "BLDB.altdb.altc"); } }
		/// <summary>
		/// This is a bare file name, not a path; the DVR temp name below is likewise not joined to
		/// a folder.
		/// </summary>
		public const string BlackListDbUncompressedFilename = "BLDB.altdb";

		public string DataVerificationResumePath { get { return Paths.Combine(this.DataFolder, "DVR.altj"); } }

		public const string DataVerificationResumeTempFilename = "DVR.tmp.altj";

		public string RetentionCleanupExclusiveFilePath => Paths.Combine(DataFolder, "RetentionCleanup.altrc");

	}
}
