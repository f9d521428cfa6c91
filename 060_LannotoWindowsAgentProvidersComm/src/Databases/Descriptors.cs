/*
 * Holds the schema for the agent's local databases: which tables each database contains, the SQL
 * that creates or drops each table, and the latest schema version of each database type. TableList
 * picks the tables for a database. GetTableCommands then yields each table's create and drop
 * statements, with table names taken from the enum member names. GetLatestDatabaseVersion returns
 * the version constant defined for a database type.
 */
using System.Collections.Generic;

namespace Lannoto.WindowsAgent.Providers.Common.Databases
{
    public class Descriptors
    {
        public class Table
        {
            public enum TableType
            {
                Metadata,
                GlobalResults,
                DiskResults,
                SnapshotDetails,
                Config,
                DiskAreas,
                Partitions,
                FailedBlocks
            }

            /// <summary>
            /// Returns the create statements for a table and, through dropCommands, the statement
            /// that drops it. Both stay null for a type with no case here, such as
            /// TableType.Metadata. CREATE TABLE IF NOT EXISTS makes a repeated run harmless on an
            /// existing table. The name comes from the enum's ToString, so renaming a member
            /// renames its table.
            /// </summary>
            internal static string[] GetTableCommands(TableType tableType, int currentVersion, out string[] dropCommands)
            {
                string[] cmds = null;
                dropCommands = null;
                switch (tableType)
                {
                    // GlobalResults stores the timestamp and error as text and the result as an
                    // integer.
                    case TableType.GlobalResults:
                        cmds = new string[1];
                        dropCommands = new string[1];
                        // Drop statements bracket-quote the table name while create statements use
                        // it bare; both work because the enum names contain no spaces.
                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.GlobalResults.ToString() + "]";
                        cmds[0] = "CREATE TABLE IF NOT EXISTS " + TableType.GlobalResults.ToString() + "(timestamp VARCHAR(4096), error VARCHAR(4096), result INT)";
                        break;
                    // DiskResults returns two slots: the create statement, then an ALTER that adds
                    // usedSize with default 0 only when currentVersion is 1. For any other version
                    // the second slot is null.
                    case TableType.DiskResults:
                        cmds = new string[2];
                        dropCommands = new string[1];
                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.DiskResults.ToString() + "]";
                        cmds[0] = "CREATE TABLE IF NOT EXISTS " + TableType.DiskResults.ToString() + "(timestamp VARCHAR(4096), diskidentifier VARCHAR(4096), originalSize UNSIGNED BIG INT, changedBytes UNSIGNED BIG INT, usedSize UNSIGNED BIG INT, transferredBytes UNSIGNED BIG INT, fullFileAvailable INT, fullScanPerformed INT, duration INT, diskmetadata VARCHAR(4096))";
                        if (currentVersion == 1)
                        {
                            cmds[1] = string.Format("ALTER TABLE {0} ADD COLUMN usedSize UNSIGNED BIG INT DEFAULT 0", TableType.DiskResults);
                        }
                        break;
                    case TableType.SnapshotDetails:
                        cmds = new string[1];
                        dropCommands = new string[1];
                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.SnapshotDetails.ToString() + "]";
                        cmds[0] = "CREATE TABLE IF NOT EXISTS " + TableType.SnapshotDetails.ToString() + "(timestamp VARCHAR(4096), diskidentifier VARCHAR(4096), volume VARCHAR(4096), snapshotid VARCHAR(4096))";
                        break;
                    case TableType.DiskAreas:
                        cmds = new string[1];
                        dropCommands = new string[1];
                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.DiskAreas.ToString() + "]";
                        cmds[0] = "CREATE TABLE IF NOT EXISTS " + TableType.DiskAreas.ToString() + "(volumename VARCHAR(1024), filesystemtype VARCHAR(1024), drivetype VARCHAR(1024), startingoffset VARCHAR(1024), actualvolumecapacity VARCHAR(1024), driveletter VARCHAR(1024), blocksize VARCHAR(1024), issystemvolume VARCHAR(1024), freespace VARCHAR(1024), snapshotid VARCHAR(4096), raw VARCHAR(16),isbackedup INT)";
                        break;
                    case TableType.FailedBlocks:
                        cmds = new string[1];
                        dropCommands = new string[1];
                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.FailedBlocks.ToString() + "]";
                        cmds[0] = "CREATE TABLE IF NOT EXISTS " + TableType.FailedBlocks.ToString() + "(blockOffset UNSIGNED BIG INT)";
                        break;
                    case TableType.Partitions:
                        cmds = new string[1];
                        dropCommands = new string[1];
                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.Partitions.ToString() + "]";
                        cmds[0] = "CREATE TABLE IF NOT EXISTS " + TableType.Partitions.ToString() + "(deviceid VARCHAR(128), bootable VARCHAR(16), bootpartition VARCHAR(16), primarypartition VARCHAR(16), type VARCHAR(128), diskindex VARCHAR(16), partitionindex VARCHAR(16))";
                        break;
                    // Config gets a two-slot create array with both entries left null, so only its
                    // drop statement carries SQL.
                    case TableType.Config:
                        cmds = new string[2];
                        dropCommands = new string[1];
                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.Config.ToString() + "]";
                        break;
                }

                return cmds;
            }
        }

        public static class DataBase
        {
            public enum DataBaseType
            {
                Metadata,
                Results,
                Config
            }

            /// <summary>
            /// Current schema version per database type: Metadata and Results are at 2, Config at
            /// 1.
            /// </summary>
            public class DataBaseVersions
            {
                public const int Metadata = 2;
                public const int Results = 2;
                public const int Config = 1;
            }

            /// <summary>
            /// Maps a database type to its version constant. The starting value 1 is returned for a
            /// type without a case.
            /// </summary>
            public static int GetLatestDatabaseVersion(DataBaseType type)
            {
                int latestMigrationVersion = 1;
                switch (type)
                {
                    case DataBaseType.Metadata:
                        latestMigrationVersion = DataBaseVersions.Metadata;
                        break;

                    case DataBaseType.Results:
                        latestMigrationVersion = DataBaseVersions.Results;
                        break;

                    case DataBaseType.Config:
                        latestMigrationVersion = DataBaseVersions.Config;
                        break;
                }

                return latestMigrationVersion;
            }

            /// <summary>
            /// Builds a new list on each call. Metadata holds disk areas, partitions and failed
            /// blocks; Results holds global results, per-disk results and snapshot details; Config
            /// holds only the Config table. TableType.Metadata belongs to no database here, and an
            /// unmatched type yields an empty list.
            /// </summary>
            internal static List<Lannoto.WindowsAgent.Providers.Common.Databases.Descriptors.Table.TableType> TableList(DataBaseType type)
            {
                List<Lannoto.WindowsAgent.Providers.Common.Databases.Descriptors.Table.TableType> lstTableTypes = new List<Table.TableType>();
                switch (type)
                {
                    case DataBaseType.Metadata:
                        lstTableTypes.Add(Table.TableType.DiskAreas);
                        lstTableTypes.Add(Table.TableType.Partitions);
                        lstTableTypes.Add(Table.TableType.FailedBlocks);                        
                        break;
                    case DataBaseType.Results:
                        lstTableTypes.Add(Table.TableType.GlobalResults);
                        lstTableTypes.Add(Table.TableType.DiskResults);
                        lstTableTypes.Add(Table.TableType.SnapshotDetails);                        
                        break;
                    case DataBaseType.Config:
                        lstTableTypes.Add(Table.TableType.Config);
                        break;
                }

                return lstTableTypes;
            }
        }
    }
}
