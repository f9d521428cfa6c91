/*
 * Maintains one process-wide, encrypted endpoint details record holding the manager address, agent
 * password, SAS tokens, access key, group label and backup policy. Loading reads and unprotects
 * the file, adds a default port to the manager address if it has none, and generates an agent
 * password when it is empty; the file is rewritten only if either step changed something. Each
 * update method changes the shared object under one lock and, by default, persists it after
 * backing up the previous file. CreateIfNotExists writes a default record only when no file
 * exists.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Lannoto.Store.Contracts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Providers.Security;
using System.Linq;

namespace Lannoto.EndPointBackup.Providers.Agent.Config
{
	public class EndpointDetailsProvider : BaseComponent
	{
		private static EndpointDetailsProvider _instance;
		/// <summary>
		/// This field is static, so every instance shares the same cached details. The constructor
		/// is public, but every instance still works on this one object.
		/// </summary>
		private static EndpointDetails _endpointDetails = null;
		private static readonly object _lock = new object();
		private readonly CryptographyProvider cryptographyProvider;

		public EndpointDetailsProvider() : base("Config")
		{
			this.cryptographyProvider = new CryptographyProvider();
		}

		public void CreateIfNotExists()
		{
			string path = Paths.GetEndpointDetailsPath();

			lock (_lock)
			{
				// Creation happens only when the file is absent. An existing file is left
				// untouched and is not reloaded here.
				if (!File.Exists(path))
				{
					var defaultConfig = new EndpointDetails();
					// A password is generated before the first save, so a newly created file never
					// has an empty agent password.
					EnsureAgentPasswordSet(defaultConfig);

					this.cryptographyProvider.SaveAndProtect(path, defaultConfig);

					_endpointDetails = defaultConfig;

					Logger.Info("Created endpoint details file.", this);
				}
			}
		}

		public static EndpointDetailsProvider GetInstance()
		{
			if (_instance == null)
			{
				lock (_lock)
				{
					// Checked again inside the lock, so concurrent first calls create and load a
					// single instance.
					if (_instance == null)
					{
						_instance = new EndpointDetailsProvider();
						_instance.LoadSettingsFromDisk();
					}
				}
			}

			return _instance;
		}

		public EndpointDetails GetCurrentConfig()
		{
			lock (_lock)
			{
				if (_endpointDetails == null)
				{
					LoadSettingsFromDisk();
				}

				// Callers receive a deep clone. Edits to it take effect only when passed back
				// through UpdateSettings or an Update method.
				return _endpointDetails.DeepClone();
			}
		}

		public bool LoadSettings()
		{
			lock (_lock)
			{
				var deserializeSettings = new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Ignore,
					MissingMemberHandling = MissingMemberHandling.Ignore,
				};

				EndpointDetails loadedDetails = this.cryptographyProvider.ReadAndUnProtect<EndpointDetails>(Paths.GetEndpointDetailsPath(), deserializeSettings);

				// When the file content equals the cached details, the method returns early:
				// nothing is normalised, saved or logged.
				if (EndpointDetailsEqualityComparer.Instance.Equals(loadedDetails, _endpointDetails))
				{
					return true;
				}

				// For example, "host" becomes "host:35483", while "host:9000" is returned
				// unchanged.
				string newManagerAddress = EnsureAddressHasPort(loadedDetails.EndpointManagerAddress);

				bool updatedPassword = EnsureAgentPasswordSet(loadedDetails);

				// The file is rewritten only when normalisation changed the address or the
				// password, so a plain load neither writes the file nor creates a backup.
				if (newManagerAddress != loadedDetails.EndpointManagerAddress || updatedPassword)
				{
					loadedDetails.EndpointManagerAddress = newManagerAddress;
					_endpointDetails = loadedDetails;
					SaveSettingsToDisk();
				}
				else
				{
					_endpointDetails = loadedDetails;
				}
			}

			Logger.Info("Loaded endpoint details from file.", this);

			return true;
		}

		private void LoadSettingsFromDisk()
		{
			try
			{
				LoadSettings();
			}
			catch (IOException e)
			{
				// Only IOException is logged here. Both paths rethrow, so other exception types
				// propagate without this log entry.
				Logger.Info("Endpoint details file not found.", e, this);
				throw;
			}
		}

		public void GenerateAgentPasswordIfNotSet(bool saveToDisk = true)
		{
			lock (_lock)
			{
				// This works on the cached object directly, so the details must already be loaded
				// through GetInstance, CreateIfNotExists or UpdateSettings.
				bool updatedPassword = EnsureAgentPasswordSet(_endpointDetails);

				if (saveToDisk && updatedPassword)
				{
					SaveSettingsToDisk();
				}
			}
		}

		public bool UpdateSasTokens(Dictionary<RealmResource, string> sasTokens, bool saveToDisk = true)
		{
			bool saveOk = false;

			lock (_lock)
			{
				// A single entry is merged into the existing map. Any other count, including zero,
				// replaces the whole map. For example, with tokens {A, B} cached, passing {A: new}
				// keeps B, while passing {A, C} drops B.
				if (sasTokens.Count == 1)
				{
					KeyValuePair<RealmResource, string> tokenEntry = sasTokens.First();

					_endpointDetails.SasTokens[tokenEntry.Key] = tokenEntry.Value;

					Logger.Info(string.Format("Updated Token: {0}", tokenEntry.Key), this);
				}
				else
				{
					_endpointDetails.SasTokens = sasTokens;
				}

				if (saveToDisk)
				{
					saveOk = SaveSettingsToDisk();
				}
				else
				{
					saveOk = true;
				}
			}

			// Logged whether or not the save succeeded; the return value carries the outcome.
			Logger.Info("Saved SAS tokens.", this);

			return saveOk;
		}

		public void UpdateAccessKey(string accessKey, bool saveToDisk = true)
		{
			lock (_lock)
			{
				_endpointDetails.AccessKey = accessKey;

				if (saveToDisk)
				{
					// The save result is discarded, so a failed write shows only in the error log.
					SaveSettingsToDisk();
				}
			}

			Logger.Info("Updated access key.", this);
		}

		public void UpdateGroupLabel(string groupLabel, bool saveToDisk = true)
		{
			lock (_lock)
			{
				_endpointDetails.GroupLabel = groupLabel;

				if (saveToDisk)
				{
					SaveSettingsToDisk();
				}
			}

			Logger.Info("Updated group label.", this);
		}

		public bool UpdateAgentPassword(string agentPassword, bool saveToDisk = true)
		{
			bool saveOk = false;

			lock (_lock)
			{
				_endpointDetails.AgentPassword = agentPassword;
				if (saveToDisk)
				{
					saveOk = SaveSettingsToDisk();
				}
				else
				{
					saveOk = true;
				}
			}

			// Success covers the skipped save when saveToDisk is false, so "Updated" is logged in
			// that case too.
			if (saveOk)
			{
				Logger.Info("Updated agent password.", this);
			}
			else
			{
				Logger.Warn("Failed to update agent password.", this);
			}

			return saveOk;
		}

		public void UpdateBackupPolicy(string backupPolicy, bool saveToDisk = true)
		{
			lock (_lock)
			{
				_endpointDetails.BackupPolicy = backupPolicy;

				if (saveToDisk)
				{
					SaveSettingsToDisk();
				}
			}

			Logger.Info("Updated backup policy.", this);
		}

		/// <summary>
		/// Any ':' counts as a port already being present, so addresses containing a colon, and
		/// null, come back as given.
		/// </summary>
		public string EnsureAddressHasPort(string endpointManagerAddress)
		{
			// If the manager address does not contain a port, add the default 35483
			if (endpointManagerAddress != null && !endpointManagerAddress.Contains(":"))
			{
				Logger.Info("Port not set in endpoint address, setting it to default.", null);
				return endpointManagerAddress + ":35483";
			}

			return endpointManagerAddress;
		}

		public bool EnsureAgentPasswordSet(EndpointDetails details)
		{
			// Changes the passed object in place and reports whether it did, so callers can decide
			// whether a save is needed.
			bool updatedPassword = false;
			if (string.IsNullOrEmpty(details.AgentPassword))
			{
				Logger.Info("Generated agent password", this);
				details.AgentPassword = Utilities.GenerateSecurePassword();
				updatedPassword = true;
			}

			return updatedPassword;
		}

		public void UpdateManagerFullAddress(string endpointManagerAddress, bool saveToDisk = true)
		{
			// Normalised before taking the lock, since this touches only the argument.
			endpointManagerAddress = EnsureAddressHasPort(endpointManagerAddress);

			lock (_lock)
			{
				_endpointDetails.EndpointManagerAddress = endpointManagerAddress;

				if (saveToDisk)
				{
					SaveSettingsToDisk();
				}
			}

			Logger.Info("Updated Full Manager Address.", this);
		}

		public void UpdateSettings(EndpointDetails details, bool saveToDisk = true)
		{
			lock (_lock)
			{
				// Stores the caller's object itself, not a copy, so later changes the caller makes
				// to it alter the shared details.
				_endpointDetails = details;

				if (saveToDisk)
				{
					SaveSettingsToDisk();
				}
			}
		}

		//Private Functions
		private bool SaveSettingsToDisk()
		{
			// Every caller holds _lock while calling this. It backs up the existing file, then
			// writes _endpointDetails, turning any exception into a logged false.
			try
			{
				string endpointDetailsPath = Paths.GetEndpointDetailsPath();
				if (File.Exists(endpointDetailsPath))
				{
					File.Copy(sourceFileName: endpointDetailsPath, destFileName: Paths.GetEndpointDetailsBackupPath(), overwrite: true);
					Logger.Info("Backed up endpoint details.", this);
				}

				this.cryptographyProvider.SaveAndProtect(endpointDetailsPath, _endpointDetails);

				Logger.Info("Saved endpoint details to disk.", this);
			}
			catch (System.Exception ex)
			{
				Logger.Error("Failed to save endpoint details.", ex, this);
				return false;
			}

			return true;
		}
	}
}
