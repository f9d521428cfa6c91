/*
 * Data-contract settings record whose agent password lives in a LannotoProtectedMemory holder.
 * EncryptStringObject writes the object as JSON and protects it with an ICryptographyProvider.
 * DecryptString reverses this and returns a new instance, so the two need matching providers.
 */
using System.Runtime.Serialization;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Interfaces.Security;
using Newtonsoft.Json;
using System;

namespace Lannoto.EndPointBackup.Contracts.Data
{
	[DataContract]
	public class CmcSettings
	{
		/// <summary>
		/// Excluded from serialization; the AgentPassword property is what gets written and read.
		/// </summary>
		[IgnoreDataMember]
		private LannotoProtectedMemory agentPassword;

		public CmcSettings()
		{
			agentPassword = new LannotoProtectedMemory();
		}
		
		[DataMember]
		public string AgentPassword       // cmc
		{
			get => agentPassword.SensitiveInfo;
			set
			{
				// DataContractSerializer creates objects without running constructors, so on that
				// path the holder is still null when this setter runs.
				if (agentPassword == null)
				{
					agentPassword = new LannotoProtectedMemory();
				}
				agentPassword.SensitiveInfo = value;
			}
		}

		[DataMember]
		public string ClientId { get; set; } // cmc

		[DataMember]
		public string CustomerEntityId { get; set; } // em

		[DataMember]
		public string PrivatePublicKeyPair { get; set; }  // cmc

		[DataMember]
		public bool PublicKeySet { get; set; }

		[DataMember]
		public bool TimeZoneSet { get; set; }

		[DataMember]
		public EndpointMspDetailsBrief MspDetails { get; set; }

		[DataMember]
		public DateTime LastSubscriptionUsageSync { get; set; }

		/// <summary>
		/// Json.NET honours the DataContract/DataMember opt-in, so the JSON carries the DataMember
		/// members before ProtectString runs. That includes AgentPassword in readable form, read
		/// through its getter.
		/// </summary>
		public string EncryptStringObject(ICryptographyProvider cryptographyProvider)
		{
			// serialize
			var json = JsonConvert.SerializeObject(this);

			// encrypt
			var result = cryptographyProvider.ProtectString(json);

			return result;
		}

		/// <summary>
		/// Ignores this instance's state and returns a newly deserialized object. Null JSON values
		/// are skipped and unknown properties ignored, so members missing from the payload keep
		/// their constructor defaults.
		/// </summary>
		public CmcSettings DecryptString(ICryptographyProvider cryptographyProvider, string encryptedString)
		{
			// decrypt
			var jsonDecryptedString = cryptographyProvider.UnProtectString(encryptedString);

			// deserialize
			var jsonOptions = new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, MissingMemberHandling = MissingMemberHandling.Ignore };
			var result = JsonConvert.DeserializeObject<CmcSettings>(jsonDecryptedString, jsonOptions);

			return result;
		}
	}
}
