/*
 * A status for a local location that adds no members; it differs from the base only by its type.
 */
namespace Lannoto.Contracts.Data.LocationManagement
{
	public class LocalLocationStatus : BackupLocationStatus
	{
	}
}
