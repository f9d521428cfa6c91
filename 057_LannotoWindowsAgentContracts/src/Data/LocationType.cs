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
		Remote = Network
	}
}
