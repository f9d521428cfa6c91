/*
 * A status for a network location that adds no members to the base.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.LocationManagement
{
	[DataContract]
	public class NetworkLocationStatus : BackupLocationStatus
	{
		/// <summary>
		/// Calls the base constructor, which sets availability to Unknown.
		/// </summary>
		public NetworkLocationStatus()
		{
		}
	}
}
