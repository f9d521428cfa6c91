/*
 * Keeps one process-wide copy of the agent's JSON settings, held both as raw text and as a parsed
 * object, behind a single static lock. Settings come in from the config file or from raw JSON.
 * They are deserialized with the encrypted-value converters, given a default schedule, cleared of
 * duplicate times and version-upgraded before they replace the cached state. Readers get a
 * DeepClone of the object or the cached text. Updates replace the object, reserialize it and can
 * write it back to the config path.
 */
using System;
using System.IO;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Common.JsonSettings;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.WindowsAgent.Common;
using Newtonsoft.Json;

namespace Lannoto.PhysicalBackup.Providers.Config
{
	public class ConfigProvider : BaseComponent
	{
		/// <summary>
		/// All state is static, so every instance, including ones built with the public
		/// constructor, shares and changes the same settings.
		/// </summary>
		private static IConfigFile _configFile = new ConfigFile();

		private static readonly object _lock = new object();

		/// <summary>
		/// A null or empty value makes the next read reload from disk.
		/// </summary>
		private static string _configJson;

		private static ConfigProvider _instance;

		public ConfigProvider()
			: base("Config")
		{
		}

		public static ConfigProvider GetInstance()
		{
			if (_instance == null)
			{
				lock (_lock)
				{
					if (_instance == null)
					{
						_instance = new ConfigProvider();
						// Loading inside the lock works because C# locks are reentrant, so
						// LoadSettings can take the same lock again on this thread.
						_instance.LoadSettingsFromDisk();
					}
				}
			}
			return _instance;
		}

		public IConfigFile GetCurrentConfig()
		{
			lock (_lock)
			{
				if (string.IsNullOrEmpty(_configJson))
				{
					LoadSettingsFromDisk();
				}
				// The stored object must be a ConfigFile; an object of any other IConfigFile type
				// set by UpdateSettings would fail this cast.
				return ExtensionMethods.DeepClone((ConfigFile)_configFile);
			}
		}

		public string GetCurrentJsonConfig()
		{
			lock (_lock)
			{
				if (string.IsNullOrEmpty(_configJson))
				{
					LoadSettingsFromDisk();
				}
				return _configJson;
			}
		}

		public bool LoadSettings(string jsonData)
		{
			lock (_lock)
			{
				// Identical text skips parsing entirely; after UpdateSettings the comparison is
				// against the reserialized text.
				if (_configJson == jsonData)
				{
					return true;
				}
				ConfigFile configFile = new ConfigFile();
				JsonSerializerSettings serializerSettings = new JsonSerializerSettings();
				serializerSettings.NullValueHandling = NullValueHandling.Ignore;
				serializerSettings.MissingMemberHandling = MissingMemberHandling.Ignore;
				serializerSettings.Converters.Add(new EncryptedStringConverter());
				serializerSettings.Converters.Add(new EncryptedLicenseInformationConverter());
				serializerSettings.Converters.Add(new EncryptedCmcSettingConverter());
				configFile = JsonConvert.DeserializeObject<ConfigFile>(jsonData, serializerSettings);
				// For example, AutoBackups on with an empty list becomes ["22:00:00"].
				configFile.backupSettings = AddDefaultBackupSchedule(configFile.backupSettings);
				configFile.backupSettings.AutoBackupTimes = CleanDuplicateAutoBackupTimes(configFile.backupSettings.AutoBackupTimes);
				Logger.Info($"Loaded settings version: {configFile.GetSettingsVersion()}.", this, "LoadSettings");
				DoVersionUpgradeChecks(configFile);
				// The cache changes only after every step above succeeds, so a parse exception
				// leaves the previous settings in place; the raw input text is kept, not the
				// upgraded form.
				_configJson = jsonData;
				_configFile = configFile;
				return true;
			}
		}

		private void DoVersionUpgradeChecks(ConfigFile configFile)
		{
			Logger.Info("Checking for settings version upgrades...", this, "DoVersionUpgradeChecks");
			try
			{
				// Versions other than 1 or 2 pass through unchanged, but the version is still
				// updated below.
				switch (configFile.GetSettingsVersion())
				{
				case 1:
					UpgradeFromVersion1(configFile);
					Logger.Info($"Updated settings from version {1}.", this, "DoVersionUpgradeChecks");
					break;
				case 2:
					Logger.Info("No settings upgrades needed.", this, "DoVersionUpgradeChecks");
					break;
				}
			}
			catch (Exception ex)
			{
				Logger.Warn($"Failed to update settings from version {configFile.GetSettingsVersion()}.", ex, this, "DoVersionUpgradeChecks");
			}
			configFile.UpdateSettingsVersion();
		}

		private void UpgradeFromVersion1(ConfigFile configFile)
		{
			BackupSettings backupSettings = configFile.backupSettings;
			if (!backupSettings.EncryptionKey.IsNullOrEmpty())
			{
				backupSettings.EncryptPrimaryBackups = true;
			}
		}

		private BackupSettings AddDefaultBackupSchedule(BackupSettings backupSettings)
		{
			if (backupSettings.AutoBackupTimes != null && backupSettings.AutoBackups && backupSettings.AutoBackupTimes.Count == 0)
			{
				backupSettings.AutoBackupTimes.Add("22:00:00");
			}
			return backupSettings;
		}

		private System.Collections.Generic.List<string> CleanDuplicateAutoBackupTimes(System.Collections.Generic.List<string> autobackupTimes)
		{
			System.Collections.Generic.List<string> list = new System.Collections.Generic.List<string>();
			// Keeps the first occurrence in its order and compares exact strings, so
			// ["22:00:00","06:00:00","22:00:00"] becomes ["22:00:00","06:00:00"], while "6:00" and
			// "06:00:00" both stay.
			foreach (string autobackupTime in autobackupTimes)
			{
				if (!list.Contains(autobackupTime))
				{
					list.Add(autobackupTime);
				}
			}
			return list;
		}

		public bool LoadSettingsFromDisk()
		{
			try
			{
				// Only IOException is caught; malformed JSON throws to the caller.
				string jsonData = File.ReadAllText(Paths.GetConfigPath());
				return LoadSettings(jsonData);
			}
			catch (IOException)
			{
				Console.WriteLine("Settings file not found.");
			}
			return false;
		}

		public void UpdateSettings(IConfigFile configFile, bool saveToDisk = true)
		{
			lock (_lock)
			{
				_configFile = configFile;
				_configJson = SaveSettings();
				if (saveToDisk)
				{
					SaveSettingsToDisk();
				}
			}
		}

		public string SaveSettings()
		{
			lock (_lock)
			{
				return LowercaseJsonSerializer.SerializeObject(_configFile);
			}
		}

		public bool SaveSettingsToDisk()
		{
			try
			{
				string jsonData = SaveSettings();
				File.WriteAllText(Paths.GetConfigPath(), jsonData);
			}
			catch (Exception ex)
			{
				Logger.Warn("Failed to save settings.", ex, this, "SaveSettingsToDisk");
			}
			// Returns true even when the write failed and was only logged.
			return true;
		}
	}
}
