/*
 * Extension method that maps a LocationType one to one onto BackupLocationTypeBrief for Cloud,
 * Local, Network and Server. Any other value, including ones added later, becomes Unknown instead
 * of throwing.
 */
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.WindowsAgent.Contracts.Data;

namespace Lannoto.EndPointBackup.Contracts.Mappers
{
	public static class BackupLocationTypeBriefMapper
	{
		public static BackupLocationTypeBrief ToBackupLocationTypeBrief(this LocationType locationType)
		{
			switch (locationType)
			{
				case LocationType.Cloud:
					return BackupLocationTypeBrief.Cloud;
				case LocationType.Local:
					return BackupLocationTypeBrief.Local;
				case LocationType.Network:
					return BackupLocationTypeBrief.Network;
				case LocationType.Server:
					return BackupLocationTypeBrief.Server;
				default:
					return BackupLocationTypeBrief.Unknown;
			}
		}
	}
}
