/*
 * Icon class names for the two supported host platform kinds.
 */
namespace Lannoto.Services.UserInterface.Worker.Helpers
{
    public static class HostIcon
    {
        public const string VmWare = "fo-vmware";
        public const string HyperV = "fa-windows";
    }
}
