/*
 * Keeps dedup realms in a SQLite table, one row per combination of dedup service ID, compression
 * type, encryption type, key check value and partition, each with a GUID RealmId and a Bloated
 * flag. The schema items define the table and two unique indexes, one on RealmId and one on the
 * selector columns. The schema version is 2, and a version-1 database is upgraded by adding the
 * Bloated column. CreateRealm and LookupRealm both use a key check value of 0 whenever encryption
 * is None, so a realm created without encryption is found again by the same selector. Most methods
 * wrap failures in an Exception carrying a code string, with the original as the inner exception.
 */
namespace Lannoto.Providers.Deduplication.Stores.Databases
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;

    // The realm columns hold the values of RealmSelector's compression and encryption types.
    using Lannoto.Contracts.Data.DataTransfer.Dedup;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Interfaces.Logging;
    using EncryptionKey = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.EncryptionKey;

    /// <summary>
    /// Database of dedup service realms, i.e. data stores with their own compression and encryption settings.
    /// </summary>
    public class RealmDatabase : Database
    {
        public RealmDatabase(string path, ILogProvider logger)
            : base(path, logger)
        { }
        
        protected override uint GetSchemaVersion()
        {
            // Version 2 is the layout with the Bloated column that GetSchemaItems creates.
            return 2;
        }

        protected override void UpgradeSchema(uint previousVersion)
        {
            // Only version 1 can be upgraded, and its existing rows get Bloated = 0 through the
            // column default; any other previous version throws NotSupportedException.
            if (previousVersion == 1)
            {
                using (var cmd = new SQLiteCommand("ALTER TABLE `Realm` ADD COLUMN `Bloated` INTEGER NOT NULL DEFAULT 0", DbConnection))
                {
                    cmd.ExecuteNonQuery();
                }
            }
            else
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Creates a new realm using the given parameters; the compression type is specified by either
        /// <paramref name="compression"/> OR implicitly via <paramref name="key"/>.
        /// </summary>
        /// <returns>
        /// ID of the new realm.
        /// </returns>
        /// <exception cref="ArgumentException">Parameter validation failed</exception>
        public Guid CreateRealm(RealmSelector realmSelector)
        {
            try
            {
                // The ArgumentException reaches the caller as the inner exception of the wrapper
                // thrown by the catch below.
                if (string.IsNullOrEmpty(realmSelector.DedupServiceId))
                    throw new ArgumentException("Invalid dedupServiceId", nameof(realmSelector.DedupServiceId));

                realmSelector.Normalise();

                // A collision on RealmId fails the unique IDX_RealmId index, and a second realm
                // with the same selector fails IDX_Selector; both surface as ALTERR_DEDUP_DB_014.
                var realmId = Guid.NewGuid();
                // Enums are stored through ushort casts as Int16. The key check value is forced to
                // 0 without encryption, which is the same rule LookupRealm applies, so the row can
                // be found again.
                var rowsAffected = PrepareSql(
                    "INSERT INTO Realm (RealmId, DedupServiceId, CompressionType, EncryptionType, KeyCheckValue, Partition)" +
                    "VALUES (@R, @D, @C, @E, @K, @P)",
                    new SqlParameter("@R", DbType.String, realmId),
                    new SqlParameter("@D", DbType.String, realmSelector.DedupServiceId),
                    new SqlParameter("@C", DbType.Int16, (ushort)realmSelector.Compression),
                    new SqlParameter("@E", DbType.Int16, (ushort)realmSelector.EncryptionAlgo),
                    new SqlParameter("@K", DbType.Int64, realmSelector.EncryptionAlgo == EncryptionAlgorithm.None ? 0L : realmSelector.KeyCheckValue),
                    new SqlParameter("@P", DbType.String, realmSelector.EncodedPartition)
                ).ExecuteNonQuery();
                // Any count other than exactly one inserted row is treated as a failure.
                if (rowsAffected != 1)
                    throw new InvalidOperationException($"INSERT affected {rowsAffected} rows instead of 1");

                return realmId;
            }
            catch (Exception err)
            {
                throw new Exception("ALTERR_DEDUP_DB_014", err);
            }
        }

        /// <summary>
        /// Builds a RealmSelector from the parts; only the key is set here, not EncryptionAlgo,
        /// before delegating to the main CreateRealm.
        /// </summary>
        public Guid CreateRealm(
            string dedupServiceId,
            string partition = null,
            CompressionAlgorithm compression = CompressionAlgorithm.None,
            EncryptionKey key = null
        )
        {
            return this.CreateRealm(new RealmSelector
            {
                DedupServiceId = dedupServiceId,
                EncodedPartition = partition,
                Compression = compression,
                EncryptionKey = key,
            });
        }

        /// <summary>
        /// Retrieves details about a realm with the given ID.
        /// </summary>
        /// <param name="realmId">The requested realm ID.</param>
        /// <returns>
        /// A <see cref="RealmSelector"/> object describing the requested realm, or <c>null</c> if it doesn't exist.
        /// </returns>
        public RealmSelector GetRealm(Guid realmId)
        {
            try
            {
                // Bloated is not read here; IsRealmBloated returns it separately.
                using (var reader = PrepareSql("SELECT DedupServiceId, CompressionType, EncryptionType, KeyCheckValue, Partition FROM Realm WHERE RealmId = @R",
                    new SqlParameter("@R", DbType.String, realmId)).ExecuteReader())
                {
                    // RealmId is uniquely indexed, so at most one row is read, and no row gives
                    // null rather than an exception.
                    if (reader.Read())
                        return new RealmSelector
                        {
                            DedupServiceId = reader.GetString(0),
                            Compression = (CompressionAlgorithm)reader.GetInt16(1),
                            EncryptionAlgo = (EncryptionAlgorithm)reader.GetInt16(2),
                            KeyCheckValue = reader.GetInt64(3),
                            EncodedPartition = reader.GetString(4),
                        };
                    else
                        return null;
                }
            }
            catch (Exception err)
            {
                throw new Exception("ALTERR_DEDUP_DB_013", err);
            }
        }

        /// <summary>
        /// Retrieves a list of all realms registered in the current database.
        /// </summary>
        public IList<RealmDetails> GetAllRealms()
        {
            try
            {
                // Reads every row, including Bloated as a boolean; an empty table yields an empty
                // list.
                using (var reader = PrepareSql("SELECT RealmId, DedupServiceId, CompressionType, EncryptionType, KeyCheckValue, Partition, `Bloated` FROM Realm").ExecuteReader())
                {
                    var result = new List<RealmDetails>();
                    while (reader.Read())
                    {
                        result.Add(new RealmDetails()
                        {
                            RealmId = reader.GetGuid(0),
                            DedupServiceId = reader.GetString(1),
                            Compression = (CompressionAlgorithm)reader.GetInt16(2),
                            EncryptionAlgo = (EncryptionAlgorithm)reader.GetInt16(3),
                            KeyCheckValue = reader.GetInt64(4),
                            EncodedPartition = reader.GetString(5),
                            Bloated = reader.GetBoolean(6)
                        });
                    }
                    return result;
                }
            }
            catch (Exception err)
            {
                throw new Exception("ALTERR_DEDUP_DB_012", err);
            }
        }

        /// <summary>
        /// Finds the ID of the realm with the given parameters.
        /// </summary>
        /// <param name="encKcv">Encryption key check value.</param>
        /// <param name="partition">Optional parition specifier for the realm</param>
        /// <returns>
        /// The realm ID matching the given parameters, or <c>Guid.Empty</c> if none.
        /// </returns>
        public Guid LookupRealm(
            string dedupServiceId,
            string partition,
            CompressionAlgorithm compression,
            EncryptionAlgorithm encAlgo,
            long encKcv = 0
        )
        {
            try
            {
                // A null partition is replaced by the encoded default Partition, so it matches
                // rows stored with that text.
                if (partition == null)
                    partition = new Partition().Encode();

                // The key check value is part of the WHERE clause, so realms differing only in
                // key are told apart here.
                using (var reader = PrepareSql("SELECT RealmId, KeyCheckValue " +
                        "FROM Realm " +
                        "WHERE DedupServiceId = @D " +
                        "AND CompressionType = @C " +
                        "AND EncryptionType = @E " +
                        "AND KeyCheckValue = @K " +
                        "AND Partition = @P",
                    new SqlParameter("@D", DbType.String, dedupServiceId),
                    new SqlParameter("@C", DbType.Int16, (ushort)compression),
                    new SqlParameter("@E", DbType.Int16, (ushort)encAlgo),
                    new SqlParameter("@K", DbType.Int64, encAlgo == EncryptionAlgorithm.None ? 0L : encKcv),
                    new SqlParameter("@P", DbType.String, partition)
                ).ExecuteReader())
                {
                    // The unique selector index allows at most one matching row. DedupServiceId is
                    // declared COLLATE NOCASE, so its comparison ignores ASCII case.
                    if (!reader.Read())
                        return Guid.Empty;
                    
                    var realmId = reader.GetGuid(0);
                    // Guid.Empty is the not-found result, so a stored empty GUID could not be told
                    // apart from a missing realm and is rejected instead.
                    if (realmId == Guid.Empty)
                        throw new InvalidOperationException("Empty GUID in realm database");
                    return realmId;
                }
            }
            catch (Exception err)
            {
                throw new Exception("ALTERR_DEDUP_DB_011", err);
            }
        }

        public Guid LookupRealm(
            string dedupServiceId,
            string partition,
            CompressionAlgorithm compression,
            EncryptionKey encryptionKey
        )
        {
            // A null key means no encryption and a check value of 0; otherwise the key supplies
            // the algorithm and its generated check value.
            return this.LookupRealm(
                dedupServiceId,
                partition,
                compression,
                encryptionKey?.AlgorithmId ?? EncryptionAlgorithm.None,
                encryptionKey?.GenerateKeyCheckValue() ?? 0L
            );
        }

        /// <summary>
        /// Deletes the given realm from the database.
        /// </summary>
        /// <param name="realmId">ID of the realm to delete.</param>
        /// <returns>
        /// <c>true</c> if a matching realm ID was found, <c>false</c> (no effect) otherwise.
        /// </returns>
        public bool DeleteRealm(Guid realmId)
        {
            try
            {
                var rows = PrepareSql(
                    "DELETE FROM Realm WHERE RealmId = @R",
                    new SqlParameter("@R", DbType.String, realmId)
                ).ExecuteNonQuery();

                // RealmId is uniquely indexed, so a count above one is treated as an error, and 0
                // means no such realm existed.
                if (rows != 0 && rows != 1)
                    throw new InvalidOperationException("Expected to affect 0 or 1 rows, got " + rows);

                return rows == 1;
            }
            catch(Exception err)
            { 
                throw new Exception("ALTERR_DEDUP_DB_010", err);
            }
        }

        public int AttachRealmsToNewDedupService(string oldDedupServiceId, string newDedupServiceId)
        {
            // Moves every realm of one service ID to another and returns the number of changed
            // rows, which may be 0. The NOCASE collation makes the old ID match
            // case-insensitively. An update that gives two realms the same selector violates
            // IDX_Selector, and unlike the other methods that error propagates unwrapped.
            var updatedRowsCount = this.PrepareSql(
                "UPDATE Realm SET DedupServiceId = @NewId WHERE DedupServiceId = @OldId",
                new SqlParameter("@NewId", DbType.String, newDedupServiceId),
                new SqlParameter("@OldId", DbType.String, oldDedupServiceId)
            ).ExecuteNonQuery();

            return updatedRowsCount;
        }

        public bool MarkRealmBloated(Guid realmId)
        {
            try
            {
                var rows = this.PrepareSql(
                    "UPDATE `Realm` SET `Bloated` = 1 where `RealmId` = @R",
                    new SqlParameter("@R", DbType.String, realmId)
                ).ExecuteNonQuery();
                // False when no realm has that ID. Marking a realm that is already bloated still
                // updates one row and returns true.
                return rows == 1;
            }
            catch (Exception err)
            {
                // Every failure is rethrown as InvalidOperationException, with the original as the
                // inner exception.
                throw new InvalidOperationException("Error while marking realm as bloated. The schema for the table `Realm` is invalid", err);
            }
        }
        public bool IsRealmBloated(Guid realmId)
        {
            try
            {
                using (var reader = this.PrepareSql(
                    "SELECT `Bloated` FROM `Realm` WHERE `RealmId` = @R",
                    new SqlParameter("@R", DbType.String, realmId)
                ).ExecuteReader())
                {
                    // An unknown realm reads as not bloated.
                    return reader.Read() ? reader.GetBoolean(0) : false;
                }
            }
            catch (Exception err)
            {
                throw new InvalidOperationException("Error while checking if realm is bloated. The schema for the table `Realm` is invalid", err);
            }
        }

        protected override DatabaseSchemaItem[] GetSchemaItems()
        {
            // Fresh databases get the version-2 layout directly. IDX_Selector keeps selectors
            // unique, which LookupRealm relies on to return a single realm.
            return new[]
            {
                new DatabaseSchemaItem("Realm", "Realm", DatabaseSchemaItemType.Table,
                    "CREATE TABLE Realm (Id INTEGER NOT NULL, RealmId Text NOT NULL, DedupServiceId TEXT NOT NULL COLLATE NOCASE, CompressionType INTEGER NOT NULL, EncryptionType INTEGER NOT NULL, KeyCheckValue INTEGER NOT NULL, Partition TEXT NOT NULL, `Bloated` INTEGER NOT NULL DEFAULT 0, PRIMARY KEY (Id))"
                ),
                new DatabaseSchemaItem("IDX_RealmId", "Realm", DatabaseSchemaItemType.Index,
                    "CREATE UNIQUE INDEX IDX_RealmId ON Realm (RealmId)"
                ),
                new DatabaseSchemaItem("IDX_Selector", "Realm", DatabaseSchemaItemType.Index,
                    "CREATE UNIQUE INDEX IDX_Selector ON Realm (DedupServiceId, CompressionType, EncryptionType, KeyCheckValue, Partition)"
                )
            };
        }
    }
}
