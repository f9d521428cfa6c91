/*
 * Converts mounted drive status records to and from their brief DTO form, copying each field
 * across. The session GUID travels as a string and the status enum as an int. A null input list
 * gives an empty list, never null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;
namespace Lannoto.Services.UserInterface.Worker.Mappers
{
	public static class VirtualDiskRestoreMapper
	{
		public static List<MountedDriveStatusBrief> ToBrief(this List<MountedDriveStatus> mountedDriveStatuses)
		{
			// Null DriveLetters becomes an empty list here, so briefs always carry a list, while
			// FromBrief copies DriveLetters back unchanged.
			return mountedDriveStatuses?.Select(x => new MountedDriveStatusBrief
				{
					IscsiSessionGuid = x.IscsiSessionGuid.ToString(),
					MountStatus = (int)x.Status,
					VirtualDiskIdentifier = x.VirtualDiskIdentifier,
					VirtualMachineClusterId = x.VirtualMachineClusterId,
					VirtualMachineHostId = x.VirtualMachineHostId,
					VirtualMachineId = x.VirtualMachineId,
					VirtualMachineSystemId = x.VirtualMachineSystemId,
					ErrorMessage = x.ErrorMessage,
					DriveLetters = x.DriveLetters ?? new List<string>(),
					HostLabel = x.HostLabel,
					MountedDiskId = x.MountedDiskId,
					PlatformFilename = x.PlatformFilename,
					VirtualMachineName = x.VirtualMachineName,
					HostId = x.HostID
				})
				.ToList() ?? new List<MountedDriveStatusBrief>();
		}
		/// <summary>
		/// Unlike ToBrief, this is not an extension method, so it is called as a plain static.
		/// </summary>
		public static List<MountedDriveStatus> FromBrief(List<MountedDriveStatusBrief> mountedDriveStatusBriefs)
		{
			return mountedDriveStatusBriefs?.Select(x =>
				{
					// The Guid constructor throws on a null or malformed string, which stops the
					// conversion of the whole list.
					var guid = new Guid(x.IscsiSessionGuid);
					// The int status is cast back without a range check, so an unknown number
					// becomes an undefined MountStatus value rather than an error.
					return new MountedDriveStatus
					{
						IscsiSessionGuid = guid,
						Status = (MountStatus)x.MountStatus,
						VirtualDiskIdentifier = x.VirtualDiskIdentifier,
						VirtualMachineClusterId = x.VirtualMachineClusterId,
						VirtualMachineHostId = x.VirtualMachineHostId,
						VirtualMachineId = x.VirtualMachineId,
						VirtualMachineSystemId = x.VirtualMachineSystemId,
						ErrorMessage = x.ErrorMessage,
						DriveLetters = x.DriveLetters,
						HostLabel = x.HostLabel,
						MountedDiskId = x.MountedDiskId,
						PlatformFilename = x.PlatformFilename,
						VirtualMachineName = x.VirtualMachineName,
						HostID = x.HostId
					};
				})
				.ToList() ?? new List<MountedDriveStatus>();
		}
	}
}
