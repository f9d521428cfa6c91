/*
 * Builds the backup agent startup log path under the machine-wide application data folder. Each
 * property extends the one before it, so every read rebuilds the whole chain from the brand
 * manager's current company and profile folder names.
 */
namespace Lannoto.Providers.PathBuilders
{
    using Base.IO;
    using Contracts.Interfaces.Branding;
    using System;

    public class BackupAgentStartupPathProvider : Contracts.Interfaces.PathBuilders.IBackupAgentStartupPathProvider
    {
        private readonly IProductBrandManager brandManager;

        public BackupAgentStartupPathProvider(IProductBrandManager brandManager)
        {
            this.brandManager = brandManager;
        }

        public string ProfileFolderParent
        {
            // The order is CommonApplicationData, then the company name, then the profile folder
            // name; the log folder and file names are appended below.
            get { return Paths.Combine(Paths.Combine((Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)), this.brandManager.CompanyName), this.brandManager.ProfileFolderName); }
        }

        public string LogFolderParent
        {
            get { return Paths.Combine(this.ProfileFolderParent, Resources.Strings.FileAndFolderNames.ProfileFolderLogFolderParent); }
        }

        public string BackupAgentStartupLogPath
        {
            get { return Paths.Combine(this.LogFolderParent, Resources.Strings.FileAndFolderNames.BackupAgentStartupLog); }
        }
    }
}
