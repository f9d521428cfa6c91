/*
 * Cloud location reached through SAS tokens keyed by realm resource; its name is the text of its
 * location type.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Locations
{
	using System.Collections.Generic;
	using System.Linq;
	using Lannoto.Store.Contracts;
	using Lannoto.Store.Contracts.Locations;

	public class AzureSasLocation : CloudLocationDetails
	{
		public IDictionary<RealmResource, string> Tokens { get; set; }

		public AzureSasLocation(IDictionary<RealmResource, string> tokens) : base(CloudLocationType.AzureSas)
		{
			this.Tokens = tokens;
		}

		public override string GetLocationName()
		{
			return this.CloudLocationType.ToString();
		}

		public override BackupLocation MapToSblLocation()
		{
			return new AzureSasBackupLocation { Name = this.GetLocationName(), SasTokens = this.Tokens };
		}

		/// <summary>
		/// True only when both maps hold the same keys and each key's token strings match by
		/// ordinal comparison; both maps must be non-null.
		/// </summary>
		public bool AreSasTokensEqual(IDictionary<RealmResource, string> otherSasTokens)
		{
			if (this.Tokens.Count != otherSasTokens.Count)
			{
				return false;
			}

			// Equal counts plus both set differences rule out missing or extra keys, so every key
			// here exists in the other map and the indexer below cannot miss.
			if (this.Tokens.Keys.Except(otherSasTokens.Keys).Any())
			{
				return false;
			}

			if (otherSasTokens.Keys.Except(this.Tokens.Keys).Any())
			{
				return false;
			}

			foreach (KeyValuePair<RealmResource, string> tokenPair in this.Tokens)
			{
				if (string.Equals(tokenPair.Value, otherSasTokens[tokenPair.Key]) == false)
				{
					return false;
				}
			}

			return true;
		}
	}
}
