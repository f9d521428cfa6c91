/*
 * Describes the SQLite schema of the database types. Each DataBaseType maps through TableList to
 * its tables, and GetTableCommands returns the create and drop statements for each table, using
 * the TableType names as table names. BaseController.OpenBase runs these statements in order, and
 * the nested row classes carry values shaped like the matching table columns.
 * GeneralDescriptionEntry lists the property keys written to GeneralDescriptions, and ChecksumType
 * lists the kinds a HashEntryMd52 row can carry.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Providers.V6DT.Databases {
    class Descriptors {
        /// <summary>
        /// Groups the table kinds, the SQL that builds them, and one plain class per kind of row.
        /// </summary>
        public class Table {
            /// <summary>
            /// Types of tables are managed
            /// </summary>
            internal enum TableType {HashEntryMd51, HashEntryMd52, DeltaEntry, RestoreLookup, RestoreFile, DbVerify, ActiveExtentEntries};

            #region Common methods
            
            /// <summary>
            /// Gets the commands to create the tables and their indexes. It returns the corresponding drop commands in the out parameter.
            /// </summary>
            /// <param name="tableType"></param>
            /// <param name="dropCommands"></param>
            /// <returns></returns>
            internal static string[] GetTableCommands(TableType tableType, out string[] dropCommands)
            {
                // A TableType not listed in the switch leaves both arrays null; each listed case
                // fills both arrays.
                string[] createCmd = null;
                dropCommands = null;

                switch (tableType)
                {
                    // Table names come from the enum names via ToString, so renaming a TableType
                    // member changes the table name used in every file created afterwards.
                    case TableType.HashEntryMd51:
                        createCmd = new string[2];
                        dropCommands = new string[1];

                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.HashEntryMd51.ToString() + "]";
                        // In SQLite, UNSIGNED BIG INT gets INTEGER affinity and is stored as a
                        // signed 64-bit value, which matches the long offset fields of the row
                        // classes.
                        createCmd[0] = "CREATE TABLE IF NOT EXISTS " + TableType.HashEntryMd51.ToString() + "(plainHash VARCHAR(32), treatedHash VARCHAR(32), offset UNSIGNED BIG INT, length INT, inactive INT)";
                        // The offset index supports lookups by offset in HashEntryMd51;
                        // HashEntryMd52 gets no index.
                        createCmd[1] = "CREATE INDEX IF NOT EXISTS offset_index ON " + TableType.HashEntryMd51.ToString() + "(offset)";
                        break;
                    case TableType.HashEntryMd52:
                        createCmd = new string[1];
                        dropCommands = new string[1];

                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.HashEntryMd52.ToString() + "]";
                        createCmd[0] = "CREATE TABLE IF NOT EXISTS " + TableType.HashEntryMd52.ToString() + "(hash VARCHAR(32), offset UNSIGNED BIG INT, length INT, type VARCHAR(32))";
                        break;
                    // DeltaEntry has a companion table, DeltaEntryTailData, with the same four
                    // columns. Both are dropped on a fresh open, but only DeltaEntry gets the
                    // origOffset index.
                    case TableType.DeltaEntry:
                        createCmd = new string[3];
                        dropCommands = new string[2];

                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.DeltaEntry.ToString() + "]";
                        dropCommands[1] = "DROP TABLE IF EXISTS [" + TableType.DeltaEntry.ToString() + "TailData]";
                        createCmd[0] = "CREATE TABLE IF NOT EXISTS " + TableType.DeltaEntry.ToString() + "(origOffset UNSIGNED BIG INT, treatedOffset UNSIGNED BIG INT, origLength INT, treatedLength INT)";
                        createCmd[1] = "CREATE TABLE IF NOT EXISTS " + TableType.DeltaEntry.ToString() + "TailData(origOffset UNSIGNED BIG INT, treatedOffset UNSIGNED BIG INT, origLength INT, treatedLength INT)";                  
                        // origOffset_index is also the name of the RestoreLookup index; TableList
                        // places these two tables in different database types.
                        createCmd[2] = "CREATE INDEX IF NOT EXISTS origOffset_index ON " + TableType.DeltaEntry.ToString() + "(origOffset)";
                        break;
                    case TableType.RestoreLookup:
                        createCmd = new string[2];
                        dropCommands = new string[1];

                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.RestoreLookup.ToString() + "]";
                        // SQLite does not enforce VARCHAR lengths, so the 4096 in these columns is
                        // not a limit on stored text.
                        createCmd[0] = "CREATE TABLE IF NOT EXISTS " + TableType.RestoreLookup.ToString() + "(origOffset UNSIGNED BIG INT, treatedOffset UNSIGNED BIG INT, origLength INT, treatedLength INT, timestamp VARCHAR(4096), plainHash VARCHAR(4096), treatedHash VARCHAR(4096))";
                        createCmd[1] = "CREATE INDEX IF NOT EXISTS origOffset_index ON " + TableType.RestoreLookup.ToString() + "(origOffset)";
                        break;
                    case TableType.RestoreFile:
                        createCmd = new string[2];
                        dropCommands = new string[1];

                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.RestoreFile.ToString() + "]";
                        // One row per restore point, indexed by its timestamp text. The flag
                        // columns hold the 1 or 0 that RestoreFile's constructor produces.
                        createCmd[0] = "CREATE TABLE IF NOT EXISTS " + TableType.RestoreFile.ToString() + "(timestamp VARCHAR(4096), sizeFullPlain UNSIGNED BIG INT, sizeFullTreated UNSIGNED BIG INT, sizeChangesPlain UNSIGNED BIG INT, sizeChangesTreated UNSIGNED BIG INT, sizeDeltaFilePlain UNSIGNED BIG INT, sizeDeltaFileTreated UNSIGNED BIG INT, sizeActiveAreas UNSIGNED BIG INT, treatmentType VARCHAR(64), fullFileAvailable INT, deltaReset INT)";
                        createCmd[1] = "CREATE INDEX IF NOT EXISTS timestamp_index ON " + TableType.RestoreFile.ToString() + "(timestamp)";
                        break;
                    case TableType.DbVerify:
                        createCmd = new string[2];
                        dropCommands = new string[1];

                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.DbVerify.ToString() + "]";
                        createCmd[0] = "CREATE TABLE IF NOT EXISTS " + TableType.DbVerify.ToString() + "(fileName VARCHAR(4096), plainHash VARCHAR(32), treatedHash VARCHAR(32))";
                        createCmd[1] = "CREATE INDEX IF NOT EXISTS fileName_index ON " + TableType.DbVerify.ToString() + "(fileName)";
                        break;
                    // Holds merged extents as start offset and byte length. There is no index,
                    // because ActiveExtents reads the whole table with order by offset and sums
                    // its length column.
                    case TableType.ActiveExtentEntries:
                        createCmd = new string[1];
                        dropCommands = new string[1];

                        dropCommands[0] = "DROP TABLE IF EXISTS [" + TableType.ActiveExtentEntries.ToString() + "]";
                        createCmd[0] = "CREATE TABLE IF NOT EXISTS " + TableType.ActiveExtentEntries.ToString() + "(offset UNSIGNED BIG INT, length UNSIGNED BIG INT)";
                        break;
                }
                
                return createCmd;
            }

            #endregion


            #region Signature MD5 structure
            /// <summary>
            /// Row of the HashEntryMd51 table without its inactive column; Rowid stays 0 unless it
            /// is passed in.
            /// </summary>
            public class HashEntryMd51
            {
                public long Rowid;
                public string PlainHash;
                public string TreatedHash;
                public long Offset;
                public int Length;

                public HashEntryMd51(string plainHash, string treatedHash, long offset, int length, long rowid = 0)
                {
                    Rowid = rowid;
                    PlainHash = plainHash;
                    TreatedHash = treatedHash;
                    Offset = offset;
                    Length = length;
                }

                public HashEntryMd51()
                {
                }
            }
            #endregion

            #region Signature checksum structure
            /// <summary>
            /// Row of the HashEntryMd52 table, whose type column is text while Type here is a
            /// ChecksumType.
            /// </summary>
            public class HashEntryMd52
            {
                public string Hash;
                public long Offset;
                public int Length;
                public ChecksumType Type;

                public HashEntryMd52(string hash, long offset, int length, ChecksumType type)
                {
                    Hash = hash;
                    Offset = offset;
                    Length = length;
                    Type = type;
                }

                public HashEntryMd52()
                {
                }
            }
            #endregion

            #region Delta File structure
            /// <summary>
            /// Row of DeltaEntry, and the same column shape as DeltaEntryTailData; the
            /// four-argument constructor leaves Rowid at 0.
            /// </summary>
            public class DeltaEntry : System.Collections.IEnumerable
            {
                public long Rowid;
                public long OrigOffset;
                public long TreatedOffset;
                public int OrigLength;
                public int TreatedLength;

                public DeltaEntry(long rowid, long origOffset,long treatedOffset, int origLength, int treatedLength)
                {
                    Rowid = rowid;
                    OrigOffset = origOffset;
                    TreatedOffset = treatedOffset;
                    OrigLength = origLength;
                    TreatedLength = treatedLength;
                }

                public DeltaEntry(long origOffset, long treatedOffset, int origLength, int treatedLength)
                {
                    OrigOffset = origOffset;
                    TreatedOffset = treatedOffset;
                    OrigLength = origLength;
                    TreatedLength = treatedLength;
                }

                public DeltaEntry()
                {
                }

                public System.Collections.IEnumerator GetEnumerator()
                {
                    throw new NotSupportedException();
                }
            }
            #endregion

            #region RestoreLookup structure
            /// <summary>
            /// Row of RestoreLookup, mirroring its seven columns in the order they are declared.
            /// </summary>
            public class RestoreLookup
            {
                public long OrigOffset;
                public long TreatedOffset;
                public int OrigLength;
                public int TreatedLength;
                public string TimeStamp;
                public string PlainHash;
                public string TreatedHash;

                public RestoreLookup(long origOffset, long treatedOffset, int origLength, int treatedLength, string timestamp, string plainHash, string treatedHash)
                {
                    OrigOffset = origOffset;
                    TreatedOffset = treatedOffset;
                    OrigLength = origLength;
                    TreatedLength = treatedLength;
                    TimeStamp = timestamp;
                    PlainHash = plainHash;
                    TreatedHash = treatedHash;
                }

                public RestoreLookup()
                {
                }
            }
            #endregion

            #region RestoreFile structure
            /// <summary>
            /// Row of RestoreFile; the long fields follow the UNSIGNED BIG INT size columns, and
            /// TreatmentType follows the VARCHAR(64) column.
            /// </summary>
            public class RestoreFile
            {
                public string TimeStamp;
                public long SizeFullPlain;
                public long SizeFullTreated;
                public long SizeChangesPlain;
                public long SizeChangesTreated;
                public long SizeDeltaFilePlain;
                public long SizeDeltaFileTreated;
                public long SizeActiveAreas;
                public string TreatmentType;
                public int FullFileAvailable;
                public int DeltaReset;

                public RestoreFile(string timestamp, long sizeFullPlain, long sizeFullTreated, long sizeChangesPlain, long sizeChangesTreated,
                    long sizeDeltaFilePlain, long sizeDeltaFileTreated, long sizeActiveAreas, string treatmentType, bool fullFileAvailable, bool deltaReset)
                {
                    TimeStamp = timestamp;
                    SizeFullPlain = sizeFullPlain;
                    SizeFullTreated = sizeFullTreated;
                    SizeChangesPlain = sizeChangesPlain;
                    SizeChangesTreated = sizeChangesTreated;
                    SizeDeltaFilePlain = sizeDeltaFilePlain;
                    SizeDeltaFileTreated = sizeDeltaFileTreated;
                    SizeActiveAreas = sizeActiveAreas;
                    TreatmentType = treatmentType;
                    // The two flags are stored as 1 for true and 0 for false to fit the INT
                    // columns.
                    FullFileAvailable = fullFileAvailable ? 1 : 0;
                    DeltaReset = deltaReset ? 1 : 0;
                }

                public RestoreFile()
                {
                }
            }
            #endregion

            #region VerifyDb structure

            /// <summary>
            /// Row of the DbVerify table, keyed in SQL by the indexed fileName column.
            /// </summary>
            public class VerifyDbEntry
            {
                public string FileName;
                public string PlainHash;
                public string TreatedHash;

                public VerifyDbEntry(string fileName, string plainHash, string treatedHash)
                {
                    FileName = fileName;
                    PlainHash = plainHash;
                    TreatedHash = treatedHash;
                }

                public VerifyDbEntry()
                {
                }
            }
            #endregion
        }

        /// <summary>
        /// Lists the database kinds and the tables each kind holds.
        /// </summary>
        public static class DataBase
        {
            /// <summary>
            /// Database types.
            /// </summary>
            public enum DataBaseType { SignatureFile, DeltaData, RestoreData, VerifyDbData, ActiveExtentsData };

            /// <summary>
            /// RestoreData is the only type with two tables. A type missing from the switch gets an
            /// empty list, so OpenBase would create no tables for it.
            /// </summary>
            internal static List<Table.TableType> TableList(DataBaseType type)
            {
                List<Table.TableType> ret = new List<Table.TableType>();

                switch (type)
                {
                    case DataBaseType.SignatureFile:
                        ret.Add(Table.TableType.HashEntryMd51);
                        break;
                    case DataBaseType.DeltaData:
                        ret.Add(Table.TableType.DeltaEntry);    
                        break;
                    case DataBaseType.RestoreData:
                        ret.Add(Table.TableType.RestoreLookup);
                        ret.Add(Table.TableType.RestoreFile);
                        break;
                    case DataBaseType.VerifyDbData:
                        ret.Add(Table.TableType.DbVerify);
                        break;
                    case DataBaseType.ActiveExtentsData:
                        ret.Add(Table.TableType.ActiveExtentEntries);
                        break;
                }

                return ret;
            }

            /// <summary>
            /// Keys of GeneralDescriptions rows, stored as their names. A non-append OpenBase
            /// writes DataBaseName and Version, and GetDescription reads any key back.
            /// </summary>
            public enum GeneralDescriptionEntry
            {
                DataBaseName,
                Version,
                SourceSize,
                SeedSize,
                UntreatedChanges,
                TreatedChanges,
                Operation
            }
        }
        /// <summary>
        /// Kinds of checksum carried in HashEntryMd52.Type.
        /// </summary>
        public enum ChecksumType { MD4, MD5, Adler, CRC16 }
    }
}
