using System;
using Lannoto.Apps.ProfileMigrator.Contracts;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Providers.PathBuilders;

namespace Lannoto.Apps.ProfileMigrator
{
    /// <summary>
    /// Not in the first commit; the shortest start its callers imply: 156 and 283 start
    /// "Lannoto.Apps.ProfileMigrator.exe 1|2" with the starter's number (1 the VM backup profile,
    /// 2 the offsite server's). The steps run in the order of the profile migration provider's own
    /// helper (156), with this copy's v8 service, archive, installer and console steps where they
    /// belong; a failure puts the v8 services back as they were and exits 1.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var starter = (ProfileMigratorStarter)int.Parse(args[0]);
            var profileFolderProvider = new ProfileFolderProvider(new ProductBrandManager(string.Empty));
            MigrationBase migration = starter == ProfileMigratorStarter.OBServer
                ? new OBSMigration(profileFolderProvider, starter)
                : new VMBMigration(profileFolderProvider, starter);

            try
            {
                migration.InitialChecks();
                migration.DisableV8Services();
                migration.StopV9Services();
                migration.ArchiveV8Profile();
                migration.CopyV8Installers();
                migration.MigrateConfigDatabase();
                migration.VirtualMachineSummaryDatabaseMigration();
                migration.ReplaceDatabases();
                migration.MoveRemainingFiles();
                migration.ReplicationSummaryDatabaseMigration();
                migration.CreateAzureContainers();
                migration.RenewV8Licenses();
                migration.MarkInstallationAsMigrated();
                migration.UninstallV8();
                migration.StartV9Services();
                migration.OpenV9ManagementConsole();
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine($"Profile migration failed: {e.Message}");
                migration.RestoreV8Services();
                return 1;
            }
        }
    }
}
