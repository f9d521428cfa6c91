/*
 * Describes the realms mapping file as a config backup entry. It keeps the path given at
 * construction and marks the file as unprotected, with the Custom security type.
 */
using Lannoto.Contracts.Data.ConfigBackup;
using Lannoto.Contracts.Interfaces.ConfigBackup;


namespace Lannoto.Providers.Config.Backup.Files
{
    public class RealmsMappingDatFile : IConfigFile
    {
        #region IMPLEMENTATON

        public RealmsMappingDatFile(string filePath)
        {
            FullFileName = filePath;
            Protected = false;
            SecurityType = ConfigBackupFileSecurityTypes.Custom;
        }

        #endregion IMPLEMENTATON

        #region INTERFACE

        /// <summary>
        /// The name comes from a shared constant, not from FullFileName, so the two values are
        /// independent of each other.
        /// </summary>
        public string FileName => TaskParams.Constants.RealmsMappingFileName;

        public string FullFileName { get; }

        public bool Protected { get; private set; }

        public ConfigBackupFileSecurityTypes SecurityType { get; private set; }

        #endregion INTERFACE
    }
}
