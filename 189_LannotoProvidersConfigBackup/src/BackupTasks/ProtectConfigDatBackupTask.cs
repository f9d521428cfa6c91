/*
 * Strips every protected data entry from the ConfigData file copied into DestinationFolder, so the
 * backup carries the rest of the configuration without them. It opens that copy through its own
 * ConfigProvider, deletes the rows one by one by ID, and saves once. Any failure is logged and
 * rethrown.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    public class ProtectConfigDatBackupTask : IConfigBackupTask {
        public string Name { get; set; }

        public ProtectConfigDatBackupTask() {
            Name = "ProtectConfigDat";
        }

        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var prms = taskParams as ConfigBackupParameters;
            if (prms == null) {
                throw new ArgumentException("No parameters found");
            }

            var db = prms.Database;

            // DataSource points at the copy under DestinationFolder, not at the source file, so
            // the copy or download step must already have set DestinationFolder.
            var connectionStringDetails = new Contracts.Data.Database.ConnectionStringDetails {
                DataSource = Paths.Combine(prms.DestinationFolder, TaskParams.Constants.ConfigDataFileName),
                ForeignKeySupport = false,
                Password = ""
            };

            log.Trace(this, MethodInfo.GetCurrentMethod(), "ConfigData.dat path: " + connectionStringDetails.DataSource);

            var dataDefBuilder = new Helpers.DataDefinitionBuilder(db, connectionStringDetails);
            var configProvider = new ConfigProvider(db, dataDefBuilder, connectionStringDetails);

            try {
                using (var configUow = configProvider.GetConfigUow(false)) {
                    configUow.Credentials.GetAll();
                    var allDatas = configUow.ProtectedDatas.Get();

                    foreach (var data in allDatas) {
                        configUow.ProtectedDatas.Delete(data.ID);
                    }

                    // SaveChanges is called once, after all deletes. An exception in the loop
                    // skips it and goes to the catch below.
                    configUow.SaveChanges();
                }
            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");

        }
    }
}
