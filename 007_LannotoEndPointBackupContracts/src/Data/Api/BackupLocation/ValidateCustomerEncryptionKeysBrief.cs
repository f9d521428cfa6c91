/*
 * Carries one connection string and a dictionary of passwords keyed by customer string, used for
 * checking encryption keys.
 */
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class ValidateCustomerEncryptionKeysBrief
	{
		public string ConnectionString { get; set; }

		public Dictionary<string, string> CustomerPasswords { get; set; }
	}
}
