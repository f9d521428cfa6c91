/*
 * Names a directory included in a policy, plus the subdirectories excluded beneath it.
 */
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.EndpointSdk
{
    public class BackupPolicyIncludedDirectory
    {
        public string Directory { get; set; }

        public List<BackupPolicyExcludedDirectory> ExcludedSubDirectories { get; set; }
    }
}
