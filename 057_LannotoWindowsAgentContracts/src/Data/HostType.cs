/*
 * Hypervisor kind of a host, with zero meaning unknown.
 */
namespace Lannoto.WindowsAgent.Contracts.Data
{
	public enum HostType
	{
		Unknown = 0,
		HyperV = 1,
		VmWare = 2,
	}
}
