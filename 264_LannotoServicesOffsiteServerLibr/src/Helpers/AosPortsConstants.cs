/*
 * Fixed port numbers as compile-time constants; referencing assemblies copy the values, so changes
 * require rebuilding them.
 */
namespace Lannoto.Services.OffsiteServer.Library.Helpers
{
	public static class AosPortsConstants
	{
		public const int DataPort = 35115;
		public const int ControlPort = 35116;
		public const int UiServicePort = 35119;
	}
}
