/*
 * Restore parameters extended with the ids of the files selected for restore.
 */
namespace Lannoto.WindowsAgent.Contracts.Data.Controllers
{
	using System.Collections.Generic;

	public class FileRestoreParameters : RestoreParameters
	{
		public List<string> FileIdsToRestore { get; set; }
	}
}
