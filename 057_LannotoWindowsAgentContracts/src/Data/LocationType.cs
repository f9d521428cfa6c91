/*
 * Backup location kinds; many names are aliases sharing one value, so UNC, Share and Remote all
 * equal Network (2), and ToString may return any of them.
 */
namespace Lannoto.WindowsAgent.Contracts.Data
{
	public enum LocationType
	{
		Unknown = 0,
		Local = 1,
		Network = 2,
		Server = 3,
		Cloud = 4,
		NetworkShare = Network,
		Share = Network,
		Remote = Network,
		UNC = Network,
		LocalOrRemovable = Local,
		LannotoSecureOffsiteData = Cloud,
		CloudSDK = Cloud,
		Physical = Local,
		Offsite = Server,
		USB = 5,
		NAS = 6,
		MemoryDevice = 7,
		Directory = Local,
		LocalPeer = 8,
		RemotePeer = 9
	}
}
