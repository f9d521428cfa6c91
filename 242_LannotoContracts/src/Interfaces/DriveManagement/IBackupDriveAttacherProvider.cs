/*
 * Attaches the listed VM system ids from an old backup location path to a new one, returning
 * string-keyed flags.
 */
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.DriveManagement;

public interface IBackupDriveAttacherProvider
{
    Dictionary<string, bool> Attach(string oldBackupLocationPath, string newBackupLocationPath, List<string> virtualMachineSystemIdsToAttach);
}
