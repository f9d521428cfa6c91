/*
 * Compares EndpointDetails by value: every plain property plus the SAS token map, matched key by
 * key in any order. Outside the class, the static Instance is the only way to get a comparer
 * because the constructor is private.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Store.Contracts;

namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class EndpointDetailsEqualityComparer : IEqualityComparer<EndpointDetails>
	{
		public static readonly EndpointDetailsEqualityComparer Instance = new EndpointDetailsEqualityComparer();

		private EndpointDetailsEqualityComparer()
		{
		}

		public bool Equals(EndpointDetails x, EndpointDetails y)
		{
			if (ReferenceEquals(x, y))
			{
				return true;
			}
			if (x == null || y == null)
			{
				return false;
			}
			// SasTokens may be null; two null token sets count as equal. Tokens are compared per key,
			// whatever the order.
			return (ReferenceEquals(x.SasTokens, y.SasTokens) ||
				    x.SasTokens != null && y.SasTokens != null && x.SasTokens.Keys.Count == y.SasTokens.Keys.Count &&
				    x.SasTokens.Keys.All(k => y.SasTokens.ContainsKey(k) && Equals(y.SasTokens[k], x.SasTokens[k]))) &&
				   x.AccessKey == y.AccessKey && x.GroupLabel == y.GroupLabel && x.BackupPolicy == y.BackupPolicy &&
				   x.AgentPassword == y.AgentPassword && x.EndpointManagerAddress == y.EndpointManagerAddress;
		}

		public int GetHashCode(EndpointDetails obj)
		{
			unchecked
			{
				// Folds each field in by multiplying by 397 and XORing, with null counting as 0.
				// The token map adds only its count, which equal maps always share, so equal
				// objects still hash alike. For example, a null AccessKey gives 0, so the next
				// step leaves just the password's hash.
				var hashCode = obj.AccessKey?.GetHashCode() ?? 0;
				hashCode = (hashCode * 397) ^ (obj.AgentPassword?.GetHashCode() ?? 0);
				hashCode = (hashCode * 397) ^ (obj.EndpointManagerAddress?.GetHashCode() ?? 0);
				hashCode = (hashCode * 397) ^ (obj.GroupLabel?.GetHashCode() ?? 0);
				hashCode = (hashCode * 397) ^ (obj.SasTokens?.Count ?? 0);
				return hashCode;
			}
		}

	}
}
