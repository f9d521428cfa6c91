/*
 * Where data lives: path, optional network domain and credentials, location kind, and cloud
 * details for cloud locations.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using Lannoto.WindowsAgent.Contracts.Data;
	using Lannoto.WindowsAgent.Contracts.Data.Locations;

	public interface ILocationDetails
	{
		string Path { get; set; }

		string NetworkDomain { get; set; }

		string NetworkUsername { get; set; }

		string NetworkPassword { get; set; }

		LocationType LocationType { get; set; }

		CloudLocationDetails CloudLocationDetails { get; set; }
	}
}
