/*
 * Bundles customer, realms, key groups, endpoints, policies and backup locations, with version
 * markers, into one configuration-backup record. The constructor starts every list empty rather
 * than null, so items can be added at once. CustomerInfo and DefaultPolicyId stay null until set.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class ConfigBackup
	{
		public ConfigBackupVersions ConfigBackupVersion = ConfigBackupVersions.Version1;

		public int ConfigDatabaseVersion;

		public ConfigBackup()
		{
			Realms = new List<Realm>();
			KeyGroups = new List<KeyGroup>();
			Endpoints = new List<EndpointInfo>();
			Policies = new List<EndpointPolicy>();
			BackupLocations = new List<AzureBackupLocation>();
		}

		public CustomerInfo CustomerInfo { get; set; }
		public List<Realm> Realms { get; set; }
		public List<KeyGroup> KeyGroups { get; set; }
		public List<EndpointInfo> Endpoints { get; set; }
		public List<EndpointPolicy> Policies { get; set; }
		public string DefaultPolicyId { get; set; }
		public Guid EndpointManagerId { get; set; }
		public List<AzureBackupLocation> BackupLocations { get; set; }
	}
}
