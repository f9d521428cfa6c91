/*
 * Drive kinds numbered 0 to 6; CD is an alias of CdRom.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Hardware
{
	public enum DriveTypes
	{
		Unknown = 0,
		NoRoot = 1,
		RemovableDisk = 2,
		LocalDisk = 3,
		NetworkDrive = 4,
		CdRom = 5,
		RamDisk = 6,
		CD = CdRom
	}
}
