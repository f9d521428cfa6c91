/*
 * Keeps SPLA successful report rows, each with a string ID, a license key, a report month and a
 * report year. Map reads a row into an entity, and MapSplaSuccessfulReportValues builds the column
 * map that both insert and update use, so the two must cover the same four columns. Single lookups
 * return null when nothing matched, while list queries return empty lists. Writes check the
 * ExecuteNonQuery result, log through the context and throw coded exceptions on failure. Bulk
 * operations call the single-item methods in order, one statement per item.
 */
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Lannoto.Providers.Config.Repositories
{
    /// <summary>
    /// Repository for SPLA successful reports methods
    /// </summary>
    public class SplaSuccessfulReports : Repository<SplaSuccessfulReport>, ISplaSuccessfulReports
    {
        #region Data members

        /// <summary>
        /// Supplies the query builders and column parsing; commands and logging come from the base
        /// class Context.
        /// </summary>
        private readonly IDatabase database;

        #endregion

        #region Constructor

        /// <summary>
        /// The base constructor runs first with the context and provider; only then is the database
        /// checked, and a null one throws ArgumentNullException.
        /// </summary>
        public SplaSuccessfulReports(IConfigContext context, IDatabase database, IRepositoryProvider repositoryProvider) : base(context, repositoryProvider)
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
        /// Reads the four columns by schema name; month and year are parsed as int and copied
        /// exactly as stored.
        /// </summary>
        protected override void Map(IDataRecord record, SplaSuccessfulReport entity)
        {
            entity.ID = database.ParseDataRowMember<string>(record[Helpers.Schema.SplaSuccessfulReport.SplaSuccessfulReportId.Name], false);
            entity.LicenseKey = database.ParseDataRowMember<string>(record[Helpers.Schema.SplaSuccessfulReport.LicenseKey.Name], false);
            entity.ReportMonth = database.ParseDataRowMember<int>(record[Helpers.Schema.SplaSuccessfulReport.ReportMonth.Name], false);
            entity.ReportYear = database.ParseDataRowMember<int>(record[Helpers.Schema.SplaSuccessfulReport.ReportYear.Name], false);
        }

        #endregion

        #region ISplaSuccessfulReports methods

        /// <summary>
        /// An empty LicenseKey after reading is taken to mean no row matched, and null is returned.
        /// A stored row whose key is null or empty is therefore also reported as absent. With
        /// several matches the last row read wins, since each Map call overwrites the same object.
        /// </summary>
        public SplaSuccessfulReport Get(string id)
        {
            SplaSuccessfulReport splaSuccessfulReport = new SplaSuccessfulReport();

            IQueryBuilder selfIdentityQuery = this.database.GetQueryBuilder();
            selfIdentityQuery.QueryType = QueryType.Select;
            selfIdentityQuery.SelectAllColumns();
            selfIdentityQuery.SelectFromTable(Helpers.Schema.SplaSuccessfulReport.TableName);
            selfIdentityQuery.AddWhere(Helpers.Schema.SplaSuccessfulReport.SplaSuccessfulReportId.Name, Comparison.Equals, id);
            string selectQry = selfIdentityQuery.BuildQuery("Get");

            using (IDbCommand selectCommand = this.Context.CreateCommand())
            {
                selectCommand.CommandText = selectQry;
                using (IDataReader siReader = selectCommand.ExecuteReader())
                {
                    while (siReader.Read())
                    {
                        this.Map(siReader, splaSuccessfulReport);
                    }
                }
            }

            if (string.IsNullOrEmpty(splaSuccessfulReport.LicenseKey))
                splaSuccessfulReport = null;

            return splaSuccessfulReport;
        }

        /// <summary>
        /// Filters with three equality conditions on key, month and year. It applies the same
        /// null-on-empty-key rule as the ID lookup, and duplicate rows resolve to the last one
        /// read.
        /// </summary>
        public SplaSuccessfulReport Get(string licenseKey, int month, int year)
        {
            SplaSuccessfulReport splaSuccessfulReport = new SplaSuccessfulReport();

            IQueryBuilder selfIdentityQuery = this.database.GetQueryBuilder();
            selfIdentityQuery.QueryType = QueryType.Select;
            selfIdentityQuery.SelectAllColumns();
            selfIdentityQuery.SelectFromTable(Helpers.Schema.SplaSuccessfulReport.TableName);
            selfIdentityQuery.AddWhere(Helpers.Schema.SplaSuccessfulReport.LicenseKey.Name, Comparison.Equals, licenseKey);
            selfIdentityQuery.AddWhere(Helpers.Schema.SplaSuccessfulReport.ReportMonth.Name, Comparison.Equals, month);
            selfIdentityQuery.AddWhere(Helpers.Schema.SplaSuccessfulReport.ReportYear.Name, Comparison.Equals, year);
            string selectQry = selfIdentityQuery.BuildQuery("Get");

            using (IDbCommand selectCommand = this.Context.CreateCommand())
            {
                selectCommand.CommandText = selectQry;
                using (IDataReader siReader = selectCommand.ExecuteReader())
                {
                    while (siReader.Read())
                    {
                        this.Map(siReader, splaSuccessfulReport);
                    }
                }
            }

            if (string.IsNullOrEmpty(splaSuccessfulReport.LicenseKey))
                splaSuccessfulReport = null;

            return splaSuccessfulReport;
        }

        /// <summary>
        /// Orders by year and then by month, so with the default descending order year 5 month 1
        /// comes before year 4 month 12; passing false reverses this. Sorting by month alone would
        /// mix the years together. A key with no reports gives an empty list.
        /// </summary>
        public IEnumerable<SplaSuccessfulReport> GetByLicenseKey(string licenseKey, bool descendingOrder = true)
        {
            List<SplaSuccessfulReport> splaSuccessfulReports = new List<SplaSuccessfulReport>();

            IQueryBuilder selfIdentityQuery = this.database.GetQueryBuilder();
            selfIdentityQuery.QueryType = QueryType.Select;
            selfIdentityQuery.SelectAllColumns();
            selfIdentityQuery.SelectFromTable(Helpers.Schema.SplaSuccessfulReport.TableName);
            selfIdentityQuery.AddWhere(Helpers.Schema.SplaSuccessfulReport.LicenseKey.Name, Comparison.Equals, licenseKey);
            selfIdentityQuery.AddOrderBy(Helpers.Schema.SplaSuccessfulReport.ReportYear.Name, descendingOrder ? Sorting.Descending : Sorting.Ascending);
            selfIdentityQuery.AddOrderBy(Helpers.Schema.SplaSuccessfulReport.ReportMonth.Name, descendingOrder ? Sorting.Descending : Sorting.Ascending);
            string selectQry = selfIdentityQuery.BuildQuery("GetByLicenseKey");

            using (IDbCommand selectCommand = this.Context.CreateCommand())
            {
                selectCommand.CommandText = selectQry;
                using (IDataReader siReader = selectCommand.ExecuteReader())
                {
                    while (siReader.Read())
                    {
                        SplaSuccessfulReport splaSuccessfulReport = new SplaSuccessfulReport();
                        this.Map(siReader, splaSuccessfulReport);
                        splaSuccessfulReports.Add(splaSuccessfulReport);
                    }
                }
            }

            return splaSuccessfulReports;
        }

        /// <summary>
        /// Returns every row as a new object, in database order; an empty table gives an empty
        /// list.
        /// </summary>
        public IEnumerable<SplaSuccessfulReport> Get()
        {
            List<SplaSuccessfulReport> splaSuccessfulReports = new List<SplaSuccessfulReport>();

            IQueryBuilder selfIdentityQuery = this.database.GetQueryBuilder();
            selfIdentityQuery.QueryType = QueryType.Select;
            selfIdentityQuery.SelectAllColumns();
            selfIdentityQuery.SelectFromTable(Helpers.Schema.SplaSuccessfulReport.TableName);
            string selectQry = selfIdentityQuery.BuildQuery("Get");

            using (IDbCommand selectCommand = this.Context.CreateCommand())
            {
                selectCommand.CommandText = selectQry;
                using (IDataReader resultReader = selectCommand.ExecuteReader())
                {
                    while (resultReader.Read())
                    {
                        SplaSuccessfulReport splaSuccessfulReport = new SplaSuccessfulReport();
                        this.Map(resultReader, splaSuccessfulReport);
                        splaSuccessfulReports.Add(splaSuccessfulReport);
                    }
                }
            }
            return splaSuccessfulReports;
        }

        /// <summary>
        /// Returns the report's ID rather than a row count. A null or empty ID is first replaced by
        /// a new GUID string on the passed object, so the returned value and the object agree.
        /// Success and failure are both logged with the ID, and failure throws
        /// ALTERR_CONFIGREPOS_094.
        /// </summary>
        public string Create(SplaSuccessfulReport splaSuccessfulReport)
        {
            if(string.IsNullOrEmpty(splaSuccessfulReport.ID))
            {
                splaSuccessfulReport.ID = Guid.NewGuid().ToString();
            }

            IQueryBuilder insertQry = this.database.GetQueryBuilder();
            insertQry.QueryType = QueryType.Insert;
            insertQry.SelectFromTable(Helpers.Schema.SplaSuccessfulReport.TableName);
            insertQry.Inserts = MapSplaSuccessfulReportValues(splaSuccessfulReport);
            string createQry = insertQry.BuildQuery("Create");
            int affectedRows;
            bool success;
            using (IDbCommand createCmd = this.Context.CreateCommand())
            {
                createCmd.CommandText = createQry;
                success = int.TryParse(createCmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out affectedRows);
            }

            if (success)
            {
                // MethodBase.GetCurrentMethod().Name gives the running method's name, so the log
                // entry is tagged with this method.
                this.Context.Log(MethodBase.GetCurrentMethod().Name, string.Format("License ID {0} has been created", splaSuccessfulReport.ID));

                return splaSuccessfulReport.ID;
            }
            else
            {
                this.Context.Log(MethodBase.GetCurrentMethod().Name, string.Format("License ID {0} could not be created - Command Failed", splaSuccessfulReport.ID));

                throw new Exception("ALTERR_CONFIGREPOS_094"); 
            }
        }

        /// <summary>
        /// ToList forces every Create to run before returning. A lazy Select alone would insert
        /// nothing until the caller enumerated it, and would insert again on each enumeration. IDs
        /// come back in input order, and a failing insert throws and leaves the earlier inserts in
        /// place.
        /// </summary>
        public IEnumerable<string> Create(IEnumerable<SplaSuccessfulReport> splaSuccessfulReports)
        {
            return splaSuccessfulReports.Select(splaSuccessfulReport => Create(splaSuccessfulReport)).ToList();
        }

        /// <summary>
        /// A null or empty ID is logged and rejected with ArgumentNullException before any query is
        /// built, since the WHERE filter depends on it. All four columns are then rewritten on the
        /// matching row, and an ID that matches no row returns without error.
        /// </summary>
        public void Update(SplaSuccessfulReport splaSuccessfulReport)
        {
            if (String.IsNullOrEmpty(splaSuccessfulReport.ID))
            {
                this.Context.Log(MethodBase.GetCurrentMethod().Name, string.Format("Cannot update an SPLA Successful Report without ID"));

                throw new ArgumentNullException("splaSuccessfulReport.ID");
            }
            IQueryBuilder updateQry = this.database.GetQueryBuilder();
            updateQry.QueryType = QueryType.Update;
            updateQry.SelectFromTable(Helpers.Schema.SplaSuccessfulReport.TableName);
            updateQry.Updates = MapSplaSuccessfulReportValues(splaSuccessfulReport);
            updateQry.AddWhere(Helpers.Schema.SplaSuccessfulReport.SplaSuccessfulReportId.Name, Comparison.Equals, splaSuccessfulReport.ID);
            string updQry = updateQry.BuildQuery("Update");
            int affectedRows;
            bool success;
            using (IDbCommand updateCmd = this.Context.CreateCommand())
            {
                updateCmd.CommandText = updQry;
                success = int.TryParse(updateCmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out affectedRows);
            }
            if (!success)
            {
                this.Context.Log(MethodBase.GetCurrentMethod().Name, string.Format("SPLA Successful Report ID {0} could not be updated - Command Failed", splaSuccessfulReport.ID));

                throw new Exception("ALTERR_CONFIGREPOS_095");
            }
        }

        /// <summary>
        /// Updates each report in order; the first one that throws stops the loop, and earlier
        /// updates remain applied.
        /// </summary>
        public void Update(IEnumerable<SplaSuccessfulReport> splaSuccessfulReports)
        {
            foreach (SplaSuccessfulReport splaSuccessfulReport in splaSuccessfulReports)
            {
                Update(splaSuccessfulReport);
            }
        }

        /// <summary>
        /// Deletes the row with this ID and logs the ID once the command result is read. A zero
        /// affected-row count is not treated as a failure.
        /// </summary>
        public void Delete(string id)
        {
            IQueryBuilder deleteQry = this.database.GetQueryBuilder();
            deleteQry.QueryType = QueryType.Delete;
            deleteQry.SelectFromTable(Helpers.Schema.SplaSuccessfulReport.TableName);
            deleteQry.AddWhere(Helpers.Schema.SplaSuccessfulReport.SplaSuccessfulReportId.Name, Comparison.Equals, id);
            string delQry = deleteQry.BuildQuery("Delete");
            int affectedRows;
            bool success;
            using (IDbCommand deleteCmd = this.Context.CreateCommand())
            {
                deleteCmd.CommandText = delQry;
                success = int.TryParse(deleteCmd.ExecuteNonQuery().ToString(CultureInfo.InvariantCulture), out affectedRows);
            }
            if (success)
            {
                this.Context.Log(MethodBase.GetCurrentMethod().Name, string.Format("SPLA Successful Report ID: {0} deleted", id));
            }
            else
            {
                this.Context.Log(MethodBase.GetCurrentMethod().Name, string.Format("SPLA Successful Report could not be deleted"));

                throw new Exception("ALTERR_CONFIGREPOS_059");
            }
        }

        /// <summary>
        /// Each ID goes through the single-item Delete, so every deletion is logged separately and
        /// the first exception stops the rest.
        /// </summary>
        public void Delete(IEnumerable<string> ids)
        {
            foreach (string id in ids)
            {
                Delete(id);
            }
        }


        #endregion

        #region Private methods

        /// <summary>
        /// Maps the new SPLA Successful Report object to the database values
        /// </summary>
        /// <param name="splaSuccessfulReport">The SPLA Successful Report object</param>
        /// <returns>The mapped values</returns>
        private Dictionary<string, object> MapSplaSuccessfulReportValues(SplaSuccessfulReport splaSuccessfulReport)
        {
            // The map includes the ID, so an update writes the ID back onto the same row it
            // filters by. Month and year are stored as ints, matching how Map parses them.
            return new Dictionary<string, object>() 
            {
                { Helpers.Schema.SplaSuccessfulReport.SplaSuccessfulReportId.Name, splaSuccessfulReport.ID },
                { Helpers.Schema.SplaSuccessfulReport.LicenseKey.Name, splaSuccessfulReport.LicenseKey },
                { Helpers.Schema.SplaSuccessfulReport.ReportMonth.Name, splaSuccessfulReport.ReportMonth },
                { Helpers.Schema.SplaSuccessfulReport.ReportYear.Name, splaSuccessfulReport.ReportYear }
            };
        }

        #endregion
    }
}
