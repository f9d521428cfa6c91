/*
 * Pairs a host domain with a list of WhitelistedIssuedTo strings.
 */
using System.Collections.Generic;

namespace Lannoto.EndPointBackup.Contracts.Interfaces.Security
{
	public class HostDomainWhitelisting
	{
		public string          HostDomain;
		public List<string>    WhitelistedIssuedTo;
	}
}
