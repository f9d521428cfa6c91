/*
 * Icon class strings that mark a host's hypervisor type.
 */
namespace Lannoto.UI.Service.Helpers
{
	public static class HostIcon
	{
		public const string VmWare = "fo-vmware";
		public const string HyperV = "fa-windows";
	}
}
