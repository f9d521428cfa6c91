/*
 * Host OS kinds: Windows values run from 10 to 16, while vSphere values match their version
 * digits, so vSphere 6.7 is 67.
 */
namespace Lannoto.WindowsAgent.Contracts.Data
{
	public enum HostOperatingSystemTypes
	{
		Unknown = 0,

		Unknown1 = 1,
		Unknown2 = 2,

		WindowsClient = 10,

		UnsupportedWindowsServer = 11,

		WindowsServer2008R2 = 12,

		WindowsServer2012 = 13,

		WindowsServer2012R2 = 14,

		WindowsServer2016 = 15,

		WindowsServerBuild1709 = 16,

		VSphere50 = 50,

		VSphere51 = 51,

		VSphere55 = 55,

		VSphere60 = 60,

		VSphere65 = 65,

		VSphere67 = 67
	}
}
