/*
 * Names a directory and the file extensions excluded from backup within it.
 */
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    public class BackupPolicyExcludedDirectory
    {
        public string Directory { get; set; }

        public List<string> ExcludedFileExtensions { get; set; }
    }
}
