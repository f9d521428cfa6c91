/*
 * Keeps one process-wide copy of the endpoint settings, read from and written to a protected file
 * at the config path through CryptographyProvider. GetInstance creates the singleton lazily and
 * loads the file once. The getters load on demand and hand out a deep clone or a JSON string, so
 * callers never hold the live object. UpdateSettings replaces the shared settings and by default
 * persists them, first copying the existing file to a backup path.
 */
using System;
using System.IO;

using Newtonsoft.Json;

using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Providers.Security;

namespace Lannoto.EndPointBackup.Providers.Agent.Config
{
	public class ConfigProvider : BaseComponent
	{
		private static ConfigProvider _instance;
		/// <summary>
		/// This field is static, so every ConfigProvider instance, not only the singleton, reads
		/// and replaces the same settings object.
		/// </summary>
		private static IEndpointSettings endpointSettings = null;
		/// <summary>
		/// One lock guards singleton creation and every read or replacement of endpointSettings.
		/// Monitor locks are reentrant, so LoadSettingsFromDisk can run inside a getter's lock.
		/// </summary>
		private static readonly object _lock = new object();
		private readonly CryptographyProvider cryptographyProvider;

		public ConfigProvider() : base("Config")
		{
			this.cryptographyProvider = new CryptographyProvider();
		}
		public static ConfigProvider GetInstance()
		{
			if (_instance == null)
			{
				lock (_lock)
				{
					// Checked again inside the lock, so two threads racing past the outer check
					// create and load only one instance.
					if (_instance == null)
					{
						_instance = new ConfigProvider();
						_instance.LoadSettingsFromDisk();
					}
				}
			}

			return _instance;
		}

		public IEndpointSettings GetCurrentConfig()
		{
			lock (_lock)
			{
				if (endpointSettings == null)
				{
					LoadSettingsFromDisk();
				}

				// The cast requires the stored settings to be an EndpointSettings. An
				// UpdateSettings call with any other IEndpointSettings makes this read throw.
				return ((EndpointSettings)endpointSettings).DeepClone();
			}
		}

		public string GetCurrentJsonConfig()
		{
			lock (_lock)
			{
				if (endpointSettings == null)
				{
					LoadSettingsFromDisk();
				}

				return JsonConvert.SerializeObject(endpointSettings);
			}
		}

		public bool LoadSettings()
		{
			lock (_lock)
			{
				// Null and unknown JSON members are ignored, so fields missing from the file keep
				// the values set when EndpointSettings is constructed.
				var deserializeSettings = new JsonSerializerSettings
				{
					NullValueHandling = NullValueHandling.Ignore,
					MissingMemberHandling = MissingMemberHandling.Ignore,
				};

				endpointSettings = this.cryptographyProvider.ReadAndUnProtect<EndpointSettings>(Paths.GetConfigPath(), deserializeSettings);
				// When reading yields null, a default EndpointSettings is created and written
				// back, so later loads find a file.
				if (endpointSettings == null)
				{
					endpointSettings = new EndpointSettings ();
					this.cryptographyProvider.SaveAndProtect(Paths.GetConfigPath(), endpointSettings);
					Logger.Info("Created config  file.", this);
				}
			}

			Logger.Info("Loaded settings from file.", this);

			return true;
		}

		public bool LoadSettingsFromDisk()
		{
			try
			{
				LoadSettings();
			}
			catch (Exception e)
			{
				Logger.Warn("Failed to load config settings", e, this);
				// Rethrown after logging, so GetInstance and the getters pass load failures on to
				// their caller.
				throw;
			}
			return false;
		}

		public bool UpdateSettings(IEndpointSettings configFile, bool saveToDisk = true)
		{
			lock (_lock)
			{
				endpointSettings = configFile;
				if (saveToDisk)
				{
					// Returns the save result. With saveToDisk false the in-memory replacement
					// stands and true is returned.
					return SaveSettingsToDisk();
				}
			}
			return true;
		}

		public bool SaveSettingsToDisk()
		{
			try
			{
				// The file is copied to the backup path before it is overwritten, so the previous
				// version survives a failed write. Any exception is logged and reported as false.
				string configPath = Paths.GetConfigPath();
				if (File.Exists(configPath))
				{
					File.Copy(sourceFileName: configPath, destFileName: Paths.GetConfigBackupPath(), overwrite: true);
					Logger.Info("Backed up config file.", this);
				}

				this.cryptographyProvider.SaveAndProtect(configPath, endpointSettings);

				Logger.Info("Saved settings to disk.", this);
			}
			catch (Exception ex)
			{
				Logger.Error("Failed to save settings.", ex, this);
				return false;
			}

			return true;
		}
	}
}
