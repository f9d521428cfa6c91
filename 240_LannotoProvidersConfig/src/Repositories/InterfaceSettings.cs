/*
 * Reads and writes interface setting rows. Each public method gets a new builder from the
 * database, sets the query type, table and filters, builds the SQL text, and runs it on a command
 * from the base class Context. Map turns a row into an entity and expands the pipe-delimited port
 * and IP whitelist columns into lists. MapInterfaceSettingValues does the reverse for inserts and
 * updates, so the two must agree on the separator and the column set. The bulk methods loop over
 * the single-item versions and run one statement per item.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Mappers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Repository for all basic interface settings
    /// </summary>
    public class InterfaceSettings : Repository<InterfaceSetting>, IInterfaceSettings
    {
        #region Data members

        /// <summary>
        /// Source of the query builders and of ParseDataRowMember for column conversion. Commands
        /// come from the base class Context, so every query needs both.
        /// </summary>
        private readonly IDatabase database;

        #endregion

        #region Constructor

        /// <summary>
        /// Passes the context and repository provider to the base class, then requires a database;
        /// a null database throws ArgumentNullException here rather than at the first query.
        /// </summary>
        public InterfaceSettings(IConfigContext context, IDatabase database, IRepositoryProvider repositoryProvider) 
            : base(context, repositoryProvider)
        {
            if (database == null)
            {
                throw new ArgumentNullException("database");
            }
            this.database = database;
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Map a data row to an interface setting entity
        /// </summary>
        protected override void Map(IDataRecord record, InterfaceSetting entity)
        {
            // Each column is read by its schema name, so a name the record lacks fails on the
            // record indexer before any parsing happens.
            entity.ID = database.ParseDataRowMember<string>(record[Helpers.Schema.InterfaceSetting.InterfaceSettingId.Name], false);
            entity.Description = database.ParseDataRowMember<string>(record[Helpers.Schema.InterfaceSetting.Description.Name], false);
            // ListenOnPorts holds ports joined by '|', so "80|8080" becomes [80, 8080] through
            // Convert.ToInt32. A null or empty column yields a null list, not an empty one, and a
            // non-numeric part makes Convert.ToInt32 throw FormatException.
            entity.ListenPorts = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[Helpers.Schema.InterfaceSetting.ListenOnPorts.Name], false))
                ? database.ParseDataRowMember<string>(record[Helpers.Schema.InterfaceSetting.ListenOnPorts.Name], false).Split('|').ToList().ConvertAll(Convert.ToInt32)
                : null;
            entity.MaxConnections = database.ParseDataRowMember<int>(record[Helpers.Schema.InterfaceSetting.MaxConnections.Name], false);
            // Uses the same pipe format as the ports but keeps each part as a string, so "a|b"
            // becomes two entries; a null or empty column yields a null list.
            entity.IpAddressWhitelist = !string.IsNullOrEmpty(database.ParseDataRowMember<string>(record[Helpers.Schema.InterfaceSetting.IpAddressWhitelist.Name], false))
                ? database.ParseDataRowMember<string>(record[Helpers.Schema.InterfaceSetting.IpAddressWhitelist.Name], false).Split('|').ToList()
                : null;
        }

        #endregion

        #region IInterfaceSettings methods

        /// <summary>
        /// Never returns null: with no matching row the result is a fresh InterfaceSetting with
        /// default fields. If several rows match, each Map call overwrites the same object, so the
        /// last row read wins.
        /// </summary>
        public InterfaceSetting Get(string id)
        {
            InterfaceSetting interfaceSetting = new InterfaceSetting();

            IQueryBuilder selfIdentityQuery = this.database.GetQueryBuilder();
            selfIdentityQuery.QueryType = QueryType.Select;
            selfIdentityQuery.SelectAllColumns();
            selfIdentityQuery.SelectFromTable(Helpers.Schema.InterfaceSetting.TableName);
            selfIdentityQuery.AddWhere(Helpers.Schema.InterfaceSetting.InterfaceSettingId.Name, Comparison.Equals, id);
            string selectQry = selfIdentityQuery.BuildQuery("Get");

            using (IDbCommand selectCommand = this.Context.CreateCommand())
            {
                selectCommand.CommandText = selectQry;
                using (IDataReader siReader = selectCommand.ExecuteReader())
                {
                    while (siReader.Read())
                    {
                        this.Map(siReader, interfaceSetting);
                    }
                }
            }

            return interfaceSetting;
        }

        /// <summary>
        /// Returns every row of the table as a new entity, in reader order; an empty table gives an
        /// empty list.
        /// </summary>
        public IEnumerable<InterfaceSetting> Get()
        {
            List<InterfaceSetting> interfaceSettings = new List<InterfaceSetting>();

            IQueryBuilder selfIdentityQuery = this.database.GetQueryBuilder();
            selfIdentityQuery.QueryType = QueryType.Select;
            selfIdentityQuery.SelectAllColumns();
            selfIdentityQuery.SelectFromTable(Helpers.Schema.InterfaceSetting.TableName);
            string selectQry = selfIdentityQuery.BuildQuery("Get");

            using (IDbCommand selectCommand = this.Context.CreateCommand())
            {
                selectCommand.CommandText = selectQry;
                using (IDataReader resultReader = selectCommand.ExecuteReader())
                {
                    while (resultReader.Read())
                    {
                        // A new instance per row is required; reusing one object would make every
                        // list entry the same object holding the last row.
                        InterfaceSetting interfaceSetting = new InterfaceSetting();
                        this.Map(resultReader, interfaceSetting);
                        interfaceSettings.Add(interfaceSetting);
                    }
                }
            }
            return interfaceSettings;
        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery. A null or empty ID is replaced by a
        /// new GUID string written back onto the passed object, so the caller can read the
        /// generated key afterwards.
        /// </summary>
        public int Create(InterfaceSetting interfaceSetting)
        {
            if(string.IsNullOrEmpty(interfaceSetting.ID))
            {
                interfaceSetting.ID = Guid.NewGuid().ToString();
            }

            IQueryBuilder insertQry = this.database.GetQueryBuilder();
            insertQry.QueryType = QueryType.Insert;
            insertQry.SelectFromTable(Helpers.Schema.InterfaceSetting.TableName);
            insertQry.Inserts = MapInterfaceSettingValues(interfaceSetting);
            string createQry = insertQry.BuildQuery("Create");
            int affectedRows;
            bool success;
            using (IDbCommand createCmd = this.Context.CreateCommand())
            {
                createCmd.CommandText = createQry;
                success = int.TryParse(createCmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out affectedRows);
            }
            if (success)
                return affectedRows;
            else
                throw new Exception("ALTERR_CONFIGREPOS_055");
        }

        /// <summary>
        /// Inserts items one at a time in enumeration order and discards the per-item counts. If
        /// any insert throws, the exception propagates and the items before it stay inserted.
        /// </summary>
        public bool Create(IEnumerable<InterfaceSetting> interfaceSettings)
        {
            foreach (InterfaceSetting interfaceSetting in interfaceSettings)
            {
                Create(interfaceSetting);
            }
            
            return true;
        }

        /// <summary>
        /// Rewrites every mapped column, ID included, on the row whose ID matches the entity's ID.
        /// A missing row gives a count of 0, not an exception, so callers detect it by checking the
        /// count.
        /// </summary>
        public int Update(InterfaceSetting interfaceSetting)
        {
            IQueryBuilder updateQry = this.database.GetQueryBuilder();
            updateQry.QueryType = QueryType.Update;
            updateQry.SelectFromTable(Helpers.Schema.InterfaceSetting.TableName);
            updateQry.Updates = MapInterfaceSettingValues(interfaceSetting);
            updateQry.AddWhere(Helpers.Schema.InterfaceSetting.InterfaceSettingId.Name, Comparison.Equals, interfaceSetting.ID);
            string updQry = updateQry.BuildQuery("Update");
            int affectedRows;
            bool success;
            using (IDbCommand updateCmd = this.Context.CreateCommand())
            {
                updateCmd.CommandText = updQry;
                success = int.TryParse(updateCmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out affectedRows);
            }
            if (success)
                return affectedRows;
            else
                throw new Exception("ALTERR_CONFIGREPOS_056");
        }

        /// <summary>
        /// Updates run in order with their counts dropped; true is returned once none has thrown.
        /// </summary>
        public bool Update(IEnumerable<InterfaceSetting> interfaceSettings)
        {
            foreach (InterfaceSetting interfaceSetting in interfaceSettings)
            {
                Update(interfaceSetting);
            }
            return true;
        }

        /// <summary>
        /// Filters on the entity's ID alone and never reads the affected-row count, so deleting an
        /// ID that does not exist completes without error.
        /// </summary>
        public void Delete(InterfaceSetting interfaceSetting)
        {
            IQueryBuilder deleteQry = this.database.GetQueryBuilder();
            deleteQry.QueryType = QueryType.Delete;
            deleteQry.SelectFromTable(Helpers.Schema.InterfaceSetting.TableName);
            deleteQry.AddWhere(Helpers.Schema.InterfaceSetting.InterfaceSettingId.Name, Comparison.Equals, interfaceSetting.ID);
            string delQry = deleteQry.BuildQuery("Delete");
            using (IDbCommand deleteCmd = this.Context.CreateCommand())
            {
                deleteCmd.CommandText = delQry;
                deleteCmd.ExecuteNonQuery();
            }
        }

        public bool Delete(IEnumerable<InterfaceSetting> interfaceSettings)
        {
            foreach (InterfaceSetting interfaceSetting in interfaceSettings)
            {
                Delete(interfaceSetting);
            }
            return true;
        }

        #endregion

        #region Private methods
        
        /// <summary>
        /// Lists are joined with '|' to match the split in Map, so ports [80, 8080] become
        /// "80|8080", formatted with invariant culture. A null list stores null, while an empty
        /// list stores "", which Map reads back as null rather than an empty list.
        /// </summary>
        private static Dictionary<string, object> MapInterfaceSettingValues(InterfaceSetting interfaceSetting)
        {
            return new Dictionary<string, object>
            {
                {Helpers.Schema.InterfaceSetting.InterfaceSettingId.Name,interfaceSetting.ID },
                {Helpers.Schema.InterfaceSetting.Description.Name, interfaceSetting.Description},
                {Helpers.Schema.InterfaceSetting.ListenOnPorts.Name,interfaceSetting.ListenPorts!=null
                    ? string.Join("|", interfaceSetting.ListenPorts.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray())
                    : null
                },
                {Helpers.Schema.InterfaceSetting.MaxConnections.Name,Convert.ToInt32(interfaceSetting.MaxConnections)},
                {Helpers.Schema.InterfaceSetting.IpAddressWhitelist.Name,interfaceSetting.IpAddressWhitelist!=null
                    ?string.Join("|", interfaceSetting.IpAddressWhitelist.Select(x => x.ToString(CultureInfo.InvariantCulture)).ToArray())
                    :null
                }
            };
        }

        #endregion
    }
}
