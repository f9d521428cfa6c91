/*
 * Holds an endpoint's connection and backup settings as a data contract. The agent password and
 * SAS tokens are stored only inside LannotoProtectedMemory wrappers, while the serializer and
 * callers see them as plain strings. The property accessors convert between the two forms on every
 * read and write.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;

namespace Lannoto.EndPointBackup.Contracts.Data
{
	[DataContract]
	public class EndpointDetails
	{
		[IgnoreDataMember]
		private LannotoProtectedMemory agentPassword;
		[IgnoreDataMember]
		private Dictionary<RealmResource, LannotoProtectedMemory> protectedSasTokens;

		public EndpointDetails()
		{
			agentPassword = new LannotoProtectedMemory();
		}

		/// <summary>
		/// Data contract deserialization does not run the constructor, so the wrapper must be
		/// created here before the AgentPassword setter is called.
		/// </summary>
		[OnDeserializing]
		private void InitializeOnDeserializing(StreamingContext context)
		{
			agentPassword = new LannotoProtectedMemory();
		}

		[DataMember]
		public string AccessKey { get; set; }

		[DataMember]
		public string EndpointManagerAddress { get; set; }

		[DataMember]
		public string GroupLabel { get; set; }

		[DataMember]
		public string AgentPassword
		{
			get => agentPassword.SensitiveInfo;
			set	=> agentPassword.SensitiveInfo = value;			
		}

		[DataMember]
		public string BackupPolicy { get; set; }

		[DataMember]
		public Dictionary<RealmResource, string> SasTokens
		{
			// Builds a fresh plain-string copy on each read, so changes to the returned dictionary
			// do not alter the stored tokens.
			get
			{
				if (protectedSasTokens == null)
				{
					return null;
				}
				var result = new Dictionary<RealmResource, string>();
				foreach (var kv in protectedSasTokens)
				{
					result.Add(kv.Key, kv.Value.SensitiveInfo);
				}

				return result;
			}

			set
			{
				// A null assignment clears the tokens, and a non-null one replaces the whole set
				// instead of merging with it.
				if (value != null)
				{
					protectedSasTokens = new Dictionary<RealmResource, LannotoProtectedMemory>();
					foreach (var kv in value)
					{
						protectedSasTokens.Add(kv.Key, new LannotoProtectedMemory(kv.Value));
					}
				}
				else
				{
					protectedSasTokens = null;
				}
			}
		}
	}
}
