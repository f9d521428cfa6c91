/*
 * Reads and writes rows of the replication summary table by building SQL with a query builder from
 * the injected database and running it on a command from the repository context. Read methods turn
 * each data record into an object through one of two Map overloads: one reads only the summary
 * columns, and the other also reads joined infrastructure and target host columns. Write methods
 * pass dictionaries keyed by column name; times are converted to UTC when written and tagged as
 * UTC when read back. The upsert and delete helpers get the infrastructure summary and replication
 * target host repositories from the repository provider and work on those tables in a fixed order
 * around this one. Every reader that takes an includeDeleted flag filters on the Deleted column
 * when that flag is false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Config.DatabaseMappings;
using Lannoto.Contracts.Data.Database.Clauses;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.ReplicationSummary;
using Lannoto.Contracts.Interfaces.Serialization;
using Lannoto.Providers.ReplicationSummary.Helpers;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Base.Utilities.DataSerializers;

namespace Lannoto.Providers.ReplicationSummary.Repositories
{
  /// <summary>
  /// Repository for replication summary rows. The base class supplies Context, which creates
  /// commands and exposes the tracer, and RepositoryProvider, which the cross-table methods below
  /// use to reach related repositories.
  /// </summary>
  public class Replication : Repository<ReplicationSummaryInfo>, IReplication
  {
    /// <summary>
    /// Every query builder and every column conversion (ParseDataRowMember) in this class comes
    /// from this instance.
    /// </summary>
    private readonly IDatabase database;
    /// <summary>
    /// Converts LastOperationError to and from text. UpdateBootStatus writes that text, and the
    /// richer Map overload and the boot status readers parse it back.
    /// </summary>
    private readonly IDataSerializer dataSerializer;

    public Replication( IDatabaseContext context, IDatabase database, IRepositoryProvider repositoryProvider )
      : base( context, repositoryProvider )
    {
      this.database = database;
      // Created here rather than injected, so writes and reads in this class use the same JSON
      // format.
      this.dataSerializer = new NewtonJsonSerializer();
    }

    #region Map
    /// <summary>
    /// Maps a ReplicationSummaryInfo object from an IDataRecord
    /// </summary>
    /// <param name="record">The IDataRecord to map from</param>
    /// <param name="replicationSummary">The ReplicationSummaryInfo object to map</param>
    protected override void Map( IDataRecord record, ReplicationSummaryInfo replicationSummary )
    {
      // Columns are looked up by their schema names, so the record must come from a query that
      // selects every summary column. Each caller here uses SelectAllColumns.
      replicationSummary.Id = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.Id.Name ], false );
      replicationSummary.InfrastructureFk = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.InfrastructureFk.Name ], false );
      replicationSummary.LastReplicationJobId = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.LastReplicationJobId.Name ], false );
      replicationSummary.LastReplicationTime = this.database.ParseDataRowMember<DateTime?>( record[ Schema.ReplicationSummary.LastReplicationTime.Name ], false );
      if( replicationSummary.LastReplicationTime.HasValue )
      {
        // SpecifyKind relabels the value as UTC without shifting the clock. This matches the
        // writers, which store ToUniversalTime values, so a stored 10:00 reads back as 10:00 UTC
        // rather than being treated as local time.
        replicationSummary.LastReplicationTime = DateTime.SpecifyKind( replicationSummary.LastReplicationTime.Value, DateTimeKind.Utc );
      }
      replicationSummary.LastSuccessfulReplicationTime = this.database.ParseDataRowMember<DateTime?>( record[ Schema.ReplicationSummary.LastSuccessfulReplicationTime.Name ], false );
      if( replicationSummary.LastSuccessfulReplicationTime.HasValue )
      {
        // Same UTC relabelling as LastReplicationTime. A null column leaves the property null.
        replicationSummary.LastSuccessfulReplicationTime = DateTime.SpecifyKind( replicationSummary.LastSuccessfulReplicationTime.Value, DateTimeKind.Utc );
      }
      // A DBNull column gives Unknown without calling the parser. Any other value is parsed as a
      // ReplicationSummaryStatus.
      replicationSummary.LastReplicationResult = record[ Schema.ReplicationSummary.LastReplicationResult.Name ] == DBNull.Value ? ReplicationSummaryStatus.Unknown
                                                  : this.database.ParseDataRowMember<ReplicationSummaryStatus>( record[ Schema.ReplicationSummary.LastReplicationResult.Name ], true );
      // A DBNull boot state gives BootStatus.None. Otherwise the stored value is parsed as the
      // enum.
      replicationSummary.BootStatus = record[ Schema.ReplicationSummary.BootState.Name ] == DBNull.Value ? BootStatus.None
                                  : this.database.ParseDataRowMember<BootStatus>( record[ Schema.ReplicationSummary.BootState.Name ], true );
      replicationSummary.BootedVmId = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.BootedVmId.Name ], false );
      replicationSummary.ReplicationTargetHostId = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name ], false );
      replicationSummary.ReplicationAosAccountId = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.ReplicationAosAccountId.Name ], false );
      replicationSummary.ReplicationAosUsername = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.ReplicationAosUsername.Name ], false );
    }

    ///<summary>
    /// Maps a VirtualMachineReplicationSummary object from an IDataRecord
    /// </summary>
    /// <param name="record">The IDataRecord to map from</param>
    /// <param name="virtualMachineReplicationSummary">The VirtualMachineReplicationSummary object to map</param>
    protected void Map( IDataRecord record, VirtualMachineReplicationSummary virtualMachineReplicationSummary )
    {
      // Fills the same summary fields as the other overload, then the infrastructure columns and
      // the target host display name. It therefore needs a record from a query that joins the
      // Infrastructure and ReplicationTargetHost tables onto the summary table.
      virtualMachineReplicationSummary.Id = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.Id.Name ], false );
      virtualMachineReplicationSummary.InfrastructureFk = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.InfrastructureFk.Name ], false );
      virtualMachineReplicationSummary.LastReplicationJobId = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.LastReplicationJobId.Name ], false );
      virtualMachineReplicationSummary.LastReplicationTime = this.database.ParseDataRowMember<DateTime?>( record[ Schema.ReplicationSummary.LastReplicationTime.Name ], false );
      if( virtualMachineReplicationSummary.LastReplicationTime.HasValue )
      {
        virtualMachineReplicationSummary.LastReplicationTime = DateTime.SpecifyKind( virtualMachineReplicationSummary.LastReplicationTime.Value, DateTimeKind.Utc );
      }
      virtualMachineReplicationSummary.LastSuccessfulReplicationTime = this.database.ParseDataRowMember<DateTime?>( record[ Schema.ReplicationSummary.LastSuccessfulReplicationTime.Name ], false );
      if( virtualMachineReplicationSummary.LastSuccessfulReplicationTime.HasValue )
      {
        virtualMachineReplicationSummary.LastSuccessfulReplicationTime = DateTime.SpecifyKind( virtualMachineReplicationSummary.LastSuccessfulReplicationTime.Value, DateTimeKind.Utc );
      }
      virtualMachineReplicationSummary.LastReplicationResult = record[ Schema.ReplicationSummary.LastReplicationResult.Name ] == DBNull.Value ? ReplicationSummaryStatus.Unknown
                                                               : this.database.ParseDataRowMember<ReplicationSummaryStatus>( record[ Schema.ReplicationSummary.LastReplicationResult.Name ], true );
      virtualMachineReplicationSummary.BootStatus = record[ Schema.ReplicationSummary.BootState.Name ] == DBNull.Value ? BootStatus.None
                                                               : this.database.ParseDataRowMember<BootStatus>( record[ Schema.ReplicationSummary.BootState.Name ], true );
      virtualMachineReplicationSummary.BootedVmId = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.BootedVmId.Name ], false );
      virtualMachineReplicationSummary.ReplicationTargetHostId = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name ], false );
      virtualMachineReplicationSummary.ReplicationAosAccountId = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.ReplicationAosAccountId.Name ], false );
      virtualMachineReplicationSummary.ReplicationAosUsername = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.ReplicationAosUsername.Name ], false );

      // virtual machine data
      virtualMachineReplicationSummary.ClusterId = this.database.ParseDataRowMember<string>( record[ Schema.Infrastructure.ClusterId.Name ], false );
      virtualMachineReplicationSummary.HostId = this.database.ParseDataRowMember<string>( record[ Schema.Infrastructure.HostId.Name ], false );
      // Host type and host operating system type are parsed straight into their enums. Unlike the
      // result and boot state above, they have no DBNull branch of their own.
      virtualMachineReplicationSummary.HostType = this.database.ParseDataRowMember<HostType>( record[ Schema.Infrastructure.HostType.Name ], true );
      virtualMachineReplicationSummary.HostOperatingSystemType = database.ParseDataRowMember<HostOperatingSystemType>( record[ Schema.Infrastructure.HostOperatingSystemType.Name ], true );
      virtualMachineReplicationSummary.HostName = this.database.ParseDataRowMember<string>( record[ Schema.Infrastructure.HostName.Name ], false );
      virtualMachineReplicationSummary.HostLabel = this.database.ParseDataRowMember<string>( record[ Schema.Infrastructure.HostLabel.Name ], false );
      virtualMachineReplicationSummary.VirtualMachineId = this.database.ParseDataRowMember<string>( record[ Schema.Infrastructure.VirtualMachineId.Name ], false );
      virtualMachineReplicationSummary.VirtualMachineName = this.database.ParseDataRowMember<string>( record[ Schema.Infrastructure.VirtualMachineName.Name ], false );
      virtualMachineReplicationSummary.VirtualMachineSystemId = this.database.ParseDataRowMember<string>( record[ Schema.Infrastructure.VirtualMachineSystemId.Name ], false );
      // LastOperationError is stored as serialized text produced by UpdateBootStatus.
      var lastOpRes = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationSummary.LastOperationError.Name ], false );
      // Null or empty text gives a null error. Any other text is deserialized into an
      // ErrorMessage.
      virtualMachineReplicationSummary.LastOperationError = string.IsNullOrEmpty( lastOpRes ) ? null : dataSerializer.Deserialize<ErrorMessage>( lastOpRes );
      // Comes from the left-joined target host table. When no host row matches the summary's host
      // id, this column is DBNull in the record.
      virtualMachineReplicationSummary.ReplicationTargetHostDisplayName = this.database.ParseDataRowMember<string>( record[ Schema.ReplicationTargetHost.ReplicationTargetHostDisplayName.Name ], false );
    }
    #endregion

    #region GetAll
    /// <summary>
    /// Read all Replication Summaries that match the desired conditions
    /// </summary>
    /// <param name="includeDeleted">Include deleted summaries</param>
    /// <returns>A list of ReplicationSummaryInfo that match the above conditions</returns>
    public List<ReplicationSummaryInfo> Get( bool includeDeleted )
    {
      // Plain SELECT of every column from the summary table, with no joins. The result is an empty
      // list, never null, when no row matches.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.SelectAllColumns();
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      if( !includeDeleted )
      {
        // Rows flagged by LogicalDelete stay in the table but are hidden here unless
        // includeDeleted is true.
        query.AddWhere( Schema.ReplicationSummary.Deleted, Comparison.IsNot, true );
      }

      var summaries = new List<ReplicationSummaryInfo>();
      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "Get" );
        // The using blocks dispose the reader and command even if Map throws partway through the
        // rows.
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            var summary = new ReplicationSummaryInfo();
            Map( reader, summary );
            summaries.Add( summary );
          }
        }
      }

      return summaries;
    }

    /// <summary>
    /// Gets the number of replication summaries for each replication target host.
    /// </summary>
    /// <returns>A dictionary of replication target host ids and their replication counts</returns>
    public Dictionary<string, int> GetReplicatedCounts( bool includeDeleted )
    {
      // Counts summaries per target host. For example, rows with host ids A, A and B give { A: 2,
      // B: 1 }. The flag excludes logically deleted rows, as in the other readers.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      // The count expression is built by the same builder and selected under the alias "Sum". The
      // reader below must use that exact alias to fetch the count, even though the aggregation is
      // a count.
      var cols = new[] { Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name,
        query.BuildAggregation( Schema.ReplicationSummary.Id.Name, AggregationType.Count, "Sum")
      };
      query.SelectColumns( cols );
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      if( !includeDeleted )
      {
        query.AddWhere( Schema.ReplicationSummary.Deleted, Comparison.IsNot, true );
      }

      // Grouping on the host id column makes one result row per distinct host id. Rows with no
      // host id fall into a single group of their own.
      query.GroupBy( new GroupByClause()
      {
        FieldName = Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name,
        ComparisonMode = ComparisonMode.SqliteDefault
      } );

      var sqlQuery = query.BuildQuery( "GetReplicatedCounts" );

      var replicatedCounts = new Dictionary<string, int>();

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = sqlQuery;
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            // A null key is left out, since Dictionary takes no null key.
            var replicationTargetHostIdFk = this.database.ParseDataRowMember<string>( reader[ Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name ], false );
            // The count is read through the "Sum" alias chosen in the aggregation above.
            var count = this.database.ParseDataRowMember<int>( reader[ "Sum" ], false );
            // If a host id came back more than once, only its first count is kept, because Add
            // would throw on a repeated key.
            if( replicationTargetHostIdFk != null && !replicatedCounts.ContainsKey( replicationTargetHostIdFk ) )
            {
              replicatedCounts.Add( replicationTargetHostIdFk, count );
            }
          }
        }
      }
      return replicatedCounts;
    }

    /// <summary>
    /// Get VirtualMachineReplicationSummary for all virtual machines that have a ReplicationSummary
    /// </summary>
    public List<VirtualMachineReplicationSummary> GetVirtualMachineReplicationSummary( bool includeDeleted )
    {
      // Each summary is inner-joined to its infrastructure row, so a summary with no matching
      // infrastructure row is left out. The target host join is a left join, so summaries without
      // a host are kept.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.SelectAllColumns();
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      query.AddJoin( JoinType.InnerJoin,
        Schema.Infrastructure.TableName,
        Schema.Infrastructure.Id.Name,
        Comparison.Equals,
        Schema.ReplicationSummary.TableName,
        Schema.ReplicationSummary.InfrastructureFk.Name,
        ComparisonMode.SqliteDefault );
      // Supplies the display name read by the richer Map overload. A missing host row only leaves
      // that column empty.
      query.AddJoin( JoinType.LeftJoin,
        Schema.ReplicationTargetHost.TableName,
        Schema.ReplicationTargetHost.ReplicationTargetHostId.Name,
        Comparison.Equals,
        Schema.ReplicationSummary.TableName,
        Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name,
        ComparisonMode.SqliteDefault );
      if( !includeDeleted )
      {
        query.AddWhere( Schema.ReplicationSummary.Deleted, Comparison.IsNot, true );
      }
      // Rows sort by host name, then by virtual machine name within a host. For example, hosts "b"
      // and "a" with VMs "y" and "x" come out as a/x, a/y, b/x, b/y when every host has both VMs.
      query.AddOrderBy( Schema.Infrastructure.HostName.Name, Sorting.Ascending, ComparisonMode.SqliteDefault );
      query.AddOrderBy( Schema.Infrastructure.VirtualMachineName.Name, Sorting.Ascending, ComparisonMode.SqliteDefault );

      var summaries = new List<VirtualMachineReplicationSummary>();
      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "GetVirtualMachineReplicationSummary" );
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            var summary = new VirtualMachineReplicationSummary();
            // This resolves to the VirtualMachineReplicationSummary overload of Map, which reads
            // the joined columns.
            Map( reader, summary );
            summaries.Add( summary );
          }
        }
      }

      return summaries;
    }
    #endregion

    #region Get
    /// <summary>
    /// Reads a ReplicationSummaryInfo by its primary key
    /// </summary>
    /// <param name="id">The primary key id</param>
    /// <returns>The ReplicationSummaryInfo found or null if none found</returns>
    public ReplicationSummaryInfo Get( string id )
    {
      // A null or empty id returns null without touching the database.
      if( string.IsNullOrEmpty( id ) )
      {
        return null;
      }

      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.SelectAllColumns();
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      // No Deleted filter is added, so a logically deleted row is still returned by its id.
      query.AddWhere( Schema.ReplicationSummary.Id, Comparison.Equals, id );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "Get" );
        using( var reader = command.ExecuteReader() )
        {
          // Returns on the first row read. With no rows the loop never runs and the method falls
          // through to return null.
          while( reader.Read() )
          {
            var summary = new ReplicationSummaryInfo();
            Map( reader, summary );
            return summary;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// All Replication Summaries matching an Aos Account Id
    /// </summary>
    /// <param name="id">The Aos Account Id</param>
    /// <param name="includeDeleted">Flag to include deleted records</param>
    /// <returns>A list of ReplicationSummaryInfo matching the Aos Account Id</returns>
    public List<ReplicationSummaryInfo> GetByAccountId( string id, bool includeDeleted )
    {
      // A null or empty id returns null, while an id with no matches returns an empty list.
      // Callers need to handle both.
      if( string.IsNullOrEmpty( id ) )
      {
        return null;
      }

      List<ReplicationSummaryInfo> replicationSummaryInfos = new List<ReplicationSummaryInfo>();

      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.SelectAllColumns();
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      // Matches on the stored account id column exactly. The deleted filter below is added with
      // AddWhere just like this condition.
      query.AddWhere( Schema.ReplicationSummary.ReplicationAosAccountId, Comparison.Equals, id );
      if( !includeDeleted )
      {
        query.AddWhere( Schema.ReplicationSummary.Deleted, Comparison.IsNot, true );
      }

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "GetByAccountId" );
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            var summary = new ReplicationSummaryInfo();
            Map( reader, summary );
            replicationSummaryInfos.Add( summary );
          }
        }
      }
      return replicationSummaryInfos;
    }

    /// <summary>
    /// Reads a ReplicationSummaryInfo by its foreign key on the infrastructure data
    /// </summary>
    /// <param name="id">The foreign key id of the infrastructure summary</param>
    /// <param name="includeDeleted">Flag to include deleted records</param>
    /// <returns>The ReplicationSummaryInfo found or null if none found</returns>
    public ReplicationSummaryInfo GetByInfrastructreId( string id, bool includeDeleted )
    {
      // Callers in this class pass includeDeleted true, so a logically deleted summary still
      // counts as the VM's existing summary.
      if( string.IsNullOrEmpty( id ) )
      {
        return null;
      }

      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.SelectAllColumns();
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      // Only the first matching row is mapped and returned. If several summaries share one
      // infrastructure id, the later rows are ignored.
      query.AddWhere( Schema.ReplicationSummary.InfrastructureFk, Comparison.Equals, id );
      if( !includeDeleted )
      {
        query.AddWhere( Schema.ReplicationSummary.Deleted, Comparison.IsNot, true );
      }

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "GetByInfrastructreId" );
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            var summary = new ReplicationSummaryInfo();
            Map( reader, summary );
            return summary;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Reads a ReplicationSummaryInfo by its ReplicationJobId
    /// </summary>
    /// <param name="jobId">The ReplicationJobId of the replication as received from the replication engine</param>
    /// <returns>The ReplicationSummaryInfo found or null if none found</returns>
    public ReplicationSummaryInfo GetByReplicationJobId( string jobId )
    {
      // Unlike the id lookups there is no empty check; jobId goes straight into the where clause.
      // No Deleted filter is applied, and the first matching row wins.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.SelectAllColumns();
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      query.AddWhere( Schema.ReplicationSummary.LastReplicationJobId, Comparison.Equals, jobId );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "GetByReplicationJobId" );
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            var summary = new ReplicationSummaryInfo();
            Map( reader, summary );
            return summary;
          }
        }
      }
      return null;
    }
    #endregion

    #region Create/Update/Delete
    /// <summary>
    /// Maps a ReplicationSummaryInfo object to a dictionary of database insert/update values
    /// </summary>
    /// <param name="summary">The ReplicationSummaryInfo object to map</param>
    /// <returns>A dictionary of insert/update field names and values</returns>
    private Dictionary<string, object> MapValues( ReplicationSummaryInfo summary )
    {
      // Column values for an insert. Deleted, BootedVmId and LastOperationError are not listed, so
      // an insert does not set them. ToUniversalTime leaves null as null, leaves a Utc value
      // unchanged and converts a Local value: a local 12:00 at UTC+2 is stored as 10:00. A value
      // of unspecified kind is treated as local time.
      return new Dictionary<string, object>
      {
        { Schema.ReplicationSummary.Id.Name, summary.Id },
        { Schema.ReplicationSummary.InfrastructureFk.Name, summary.InfrastructureFk },
        { Schema.ReplicationSummary.LastReplicationJobId.Name, summary.LastReplicationJobId },
        { Schema.ReplicationSummary.LastReplicationTime.Name,  summary.LastReplicationTime?.ToUniversalTime() },
        { Schema.ReplicationSummary.LastReplicationResult.Name, summary.LastReplicationResult },
        { Schema.ReplicationSummary.BootState.Name, summary.BootStatus },
        { Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name, summary.ReplicationTargetHostId },
        { Schema.ReplicationSummary.ReplicationAosAccountId.Name, summary.ReplicationAosAccountId },
        { Schema.ReplicationSummary.ReplicationAosUsername.Name, summary.ReplicationAosUsername },
        { Schema.ReplicationSummary.LastSuccessfulReplicationTime.Name, summary.LastSuccessfulReplicationTime?.ToUniversalTime() }
      };
    }

    /// <summary>
    /// Creates a new Replication Summary in the database
    /// </summary>
    /// <param name="summary">The ReplicationSummaryInfo populated values to insert</param>
    /// <returns>True if operation succeeded, false otherwise</returns>
    public bool Create( ReplicationSummaryInfo summary )
    {
      // Generate a new Id if none was passed
      if( string.IsNullOrWhiteSpace( summary.Id ) )
      {
        // The caller's object is changed in place, so after Create returns it holds the generated
        // id. A blank or whitespace id is replaced as well as a null one.
        summary.Id = Guid.NewGuid().ToString();
      }

      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Insert;
      // For insert, update and delete queries SelectFromTable names the target table.
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      // Inserts takes the full column map from MapValues, including the Id just ensured above.
      query.Inserts = MapValues( summary );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "Create" );
        // Success means at least one row was affected. Zero rows inserted gives false.
        return command.ExecuteNonQuery() > 0;
      }
    }

    /// <summary>
    /// Updates an existing Replication Summary
    /// </summary>
    /// <param name="summary">The ReplicationSummaryInfo populated values to update</param>
    /// <returns>True if operation succeeded, false otherwise</returns>
    public bool Update( ReplicationSummaryInfo summary )
    {
      // A null summary is traced and returns false before any query is built.
      if( summary == null )
      {
        Context.Tracer.Debug( "summary is null", this );
        return false;
      }

      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Update;
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      // Setting Deleted to false means any update also brings back a logically deleted row.
      // BootState, BootedVmId and LastOperationError are not in this list, so Update leaves them
      // as they were.
      query.Updates = new Dictionary<string, object>
        {
          { Schema.ReplicationSummary.InfrastructureFk.Name, summary.InfrastructureFk },
          { Schema.ReplicationSummary.LastReplicationJobId.Name, summary.LastReplicationJobId },
          { Schema.ReplicationSummary.LastReplicationTime.Name, summary.LastReplicationTime?.ToUniversalTime() },
          { Schema.ReplicationSummary.LastReplicationResult.Name, summary.LastReplicationResult },
          { Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name, summary.ReplicationTargetHostId },
          { Schema.ReplicationSummary.ReplicationAosAccountId.Name, summary.ReplicationAosAccountId },
          { Schema.ReplicationSummary.ReplicationAosUsername.Name, summary.ReplicationAosUsername },
          { Schema.ReplicationSummary.Deleted.Name, false },
        };

      // Only a successful result moves LastSuccessfulReplicationTime, and it takes the value of
      // LastReplicationTime, not the object's own LastSuccessfulReplicationTime. For example, a
      // success at 10:00 sets both columns to 10:00, and a later failure at 11:00 moves only
      // LastReplicationTime to 11:00.
      if( summary.LastReplicationResult == ReplicationSummaryStatus.Success )
      {
        query.Updates.Add( Schema.ReplicationSummary.LastSuccessfulReplicationTime.Name,
          summary.LastReplicationTime?.ToUniversalTime() );
      }

      // Matches by primary key. An unknown id updates zero rows and returns false.
      query.AddWhere( Schema.ReplicationSummary.Id, Comparison.Equals, summary.Id );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "Update" );
        return command.ExecuteNonQuery() > 0;
      }
    }

    /// <summary>
    /// Deletes an existing Replication Summary
    /// </summary>
    /// <param name="id">The primary key id of the ReplicationSummaryInfo to delete</param>
    /// <returns>True if operation succeeded, false otherwise</returns>
    public bool Delete( string id )
    {
      // Physically removes the row, unlike LogicalDelete. An id that matches no row returns false.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Delete;
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      query.AddWhere( Schema.ReplicationSummary.Id, Comparison.Equals, id );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "Delete" );
        return command.ExecuteNonQuery() > 0;
      }
    }

    /// <summary>
    /// Mark an item as deleted
    /// </summary>
    /// <param name="id">The deleted item primary key</param>
    /// <param name="deleted">Is the item deleted</param>
    /// <returns>True if operation succeeded, false otherwise</returns>
    public bool LogicalDelete( string id, bool deleted = true )
    {
      // Only the Deleted flag changes. Passing deleted as false restores a row that readers with
      // includeDeleted false would otherwise hide.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Update;
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      query.Updates = new Dictionary<string, object>
        {
          { Schema.ReplicationSummary.Deleted.Name, deleted }
        };

      // Keyed by primary key. Zero affected rows, for example for an unknown id, gives false.
      query.AddWhere( Schema.ReplicationSummary.Id, Comparison.Equals, id );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "LogicalDelete" );
        return command.ExecuteNonQuery() > 0;
      }
    }
    #endregion

    #region Utilities

    /// <summary>
    /// Check if the replication states exist for a parent system id
    /// </summary>
    /// <param name="infrastructureId">Parent system id for a replication</param>
    /// <returns>True if exists, false otherwise</returns>
    public bool Exists( string infrastructureId )
    {
      // Selects full rows only to test whether any exist. There is no Deleted filter, so a
      // logically deleted summary still makes this return true.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.SelectAllColumns();
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      query.AddWhere( Schema.ReplicationSummary.InfrastructureFk, Comparison.Equals, infrastructureId );
      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "Exists" );
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            // The first row read is enough to answer true. The using blocks still dispose the
            // reader and command on this early return.
            return true;
          }
        }
      }

      return false;
    }

    /// <summary>
    /// Get the distinct list of ReplicationTargetHosts that are available in the replication summary table
    /// </summary>
    /// <returns>The distinct replication target host ids</returns>
    public List<string> GetDistinctReplicationHostIds()

    {
      // DISTINCT on the single host id column, with no Deleted filter. Unlike GetReplicatedCounts,
      // rows are added without checking for a null host id.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.Distinct = true;
      query.SelectColumns( Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name );
      query.SelectFromTable( Schema.ReplicationSummary.TableName );

      var hosts = new List<string>();
      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "GetDistinctReplicationHostIds" );
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            // Values are added in the order the reader returns them. No ordering clause is set on
            // this query.
            hosts.Add( this.database.ParseDataRowMember<string>( reader[ Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name ], false ) );
          }
        }
      }

      return hosts;
    }

    /// <summary>
    /// Create a new entry, or update existing entry, for a replicated virtual machine in ReplicationSummary table
    /// </summary>
    /// <param name="virtualMachineHostDetails">Details of the virtual machine</param>
    /// <param name="aosUsername">Name of the AOS user</param>
    /// <param name="replicationTargetHost">Replication target host of the virtual machine, if any</param>
    /// <returns>False if no virtual machine details were given, true otherwise</returns>
    public bool UpsertReplicationSummary( InfrastructureSummary virtualMachineHostDetails, string aosUsername, ReplicationTargetHostSummary replicationTargetHost = null )
    {
      // The order matters. The infrastructure row is written first so its Id is known. The target
      // host is written next. Finally a summary is created that references both by id.
      if( virtualMachineHostDetails == null )
      {
        Context.Tracer.Debug( "virtualMachineHostDetails is null", this );
        return false;
      }

      // Both repositories come from the same provider, which also supplied this repository through
      // the base constructor.
      IInfrastructureSummary infrastructureSummaryRepository = this.RepositoryProvider.GetRepository<IInfrastructureSummary>();
      IReplicationTargetHost replicationTargetHostRepository = this.RepositoryProvider.GetRepository<IReplicationTargetHost>();

      // The VM is matched on its virtual machine id and system id pair.
      var vmDetails = infrastructureSummaryRepository.Get( virtualMachineHostDetails.VirtualMachineId, virtualMachineHostDetails.VirtualMachineSystemId );
      if( vmDetails == null )
      {
        // New VM was replicated - insert into infrastructure summary
        virtualMachineHostDetails.Id = Guid.NewGuid().ToString();
        // The caller's object has just been given a fresh Id. That Id becomes the new summary's
        // InfrastructureFk below. The result of Create is not checked, so the method still returns
        // true.
        infrastructureSummaryRepository.Create( virtualMachineHostDetails );
      }
      else
      {
        // VM already exists in db (probably replicated already) - update
        virtualMachineHostDetails.Id = vmDetails.Id;
        // The existing row's Id is copied onto the caller's object first, so this Update targets
        // that row and the summary lookup below uses the same key.
        infrastructureSummaryRepository.Update( virtualMachineHostDetails );
      }

      if( replicationTargetHost != null )
      {
        // Looked up by the caller's host id. If none is found, the host is created. A non-empty id
        // that is not found is kept as given, and an empty one is replaced with a new GUID so the
        // summary can reference it.
        var replicatedHost = replicationTargetHostRepository.Get( replicationTargetHost.ReplicationTargetHostId );
        if( replicatedHost == null )
        {
          if( string.IsNullOrEmpty( replicationTargetHost.ReplicationTargetHostId ) )
          {
            replicationTargetHost.ReplicationTargetHostId = Guid.NewGuid().ToString();
          }

          replicationTargetHostRepository.Create( replicationTargetHost );
        }
        else
        {
          // An existing host row is overwritten with the caller's values.
          replicationTargetHostRepository.Update( replicationTargetHost );
        }
      }

      // Deleted summaries are included so that a VM whose summary was logically deleted does not
      // get a second row. An existing summary is left untouched, and its username and host id are
      // not refreshed here.
      var replicationSummary = GetByInfrastructreId( virtualMachineHostDetails.Id, true );
      if( replicationSummary == null )
      {
        // VM has no replication summary yet - create one
        this.Create( new ReplicationSummaryInfo
        {
          Id = Guid.NewGuid().ToString(),
          InfrastructureFk = virtualMachineHostDetails.Id,
          ReplicationTargetHostId = replicationTargetHost?.ReplicationTargetHostId,
          ReplicationAosUsername = aosUsername
        } );
      }
      // Reached for any non-null details, whether rows were created or updated, and whatever the
      // repository calls returned.
      return true;
    }

    /// <summary>
    /// Deletes the VM entry form ReplicationSummary and InfrastructureSummary for a given VM
    /// </summary>
    /// <param name="virtualMachineId">VirtualMachineId</param>
    /// <param name="virtualMachineSystemId">VirtualMachineSystemId</param>
    /// <returns>True if all repository operations succeed, false otherwise</returns>
    public bool DeleteReplicationSummary( string virtualMachineId, string virtualMachineSystemId )
    {
      // The summary row goes first, then the infrastructure row, then hosts with no remaining use,
      // because the summary points at both of the other tables.
      IInfrastructureSummary infrastructureSummaryRepository = this.RepositoryProvider.GetRepository<IInfrastructureSummary>();
      IReplicationTargetHost replicationTargetHostRepository = this.RepositoryProvider.GetRepository<IReplicationTargetHost>();

      // An unknown VM skips every step and still returns true.
      var vmDetails = infrastructureSummaryRepository.Get( virtualMachineId, virtualMachineSystemId );
      if( vmDetails != null )
      {
        // Includes logically deleted summaries, so these are also physically removed.
        var replicationSummary = GetByInfrastructreId( vmDetails.Id, true );
        bool successfulReplicationDelete = true;
        if( replicationSummary != null )
        {
          // Delete returns false when no row is removed, which stops the method before the
          // infrastructure row is touched.
          successfulReplicationDelete = this.Delete( replicationSummary.Id );
        }

        // If we were unable to delete from the replication table there is not much we can do, meaning
        // that future replication of the VM will fail, but there is not much we can do
        if( !successfulReplicationDelete )
        {
          return false;
        }

        // Delete from the infrastructure summary table assuming that there are no VM deletion that will fail due to foreign key constrains
        infrastructureSummaryRepository.Delete( vmDetails.Id );

        // Delete replicated host
        replicationTargetHostRepository.DeleteUnusedReplicationHosts();
      }

      // True covers both a VM that was not found and a completed cleanup. The results of the
      // infrastructure delete and the host cleanup do not change it.
      return true;
    }

    /// <summary>
    /// Update the interim last replication details of the given virtual machine
    /// </summary>
    /// <param name="virtualMachinedbId">VirtualMachineDbId</param>
    /// <param name="replicationJobId">Id of the latest replication job</param>
    /// <param name="replicationTime">Time on which latest replication job as taken place</param>
    /// <param name="replicationResult">Result of the replication job</param>
    /// <returns>True if update operation succeeds, false otherwise</returns>
    public bool UpdateInterimLastOperationDetails(
      string virtualMachinedbId,
      string replicationJobId,
      DateTime replicationTime,
      ReplicationSummaryStatus replicationResult )
    {
      // Resolves the VM's database id to its infrastructure row, then updates every summary row
      // with that InfrastructureFk. If the VM is not found, it returns false before the built
      // query is ever run.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Update;
      query.SelectFromTable( Schema.ReplicationSummary.TableName );

      IInfrastructureSummary infrastructureSummaryRepository = this.RepositoryProvider.GetRepository<IInfrastructureSummary>();
      var vmDetails = infrastructureSummaryRepository.GetByVirtualMachineDbId( virtualMachinedbId );
      if( vmDetails == null )
      {
        return false;
      }

      // Only the job id, time and result are written, and account and username columns keep their
      // values. The time is converted as in MapValues: for example, a local 15:30 at UTC-5 is
      // stored as 20:30.
      query.Updates = new Dictionary<string, object>
        {
          { Schema.ReplicationSummary.LastReplicationJobId.Name, replicationJobId },
          { Schema.ReplicationSummary.LastReplicationTime.Name, replicationTime.ToUniversalTime() },
          { Schema.ReplicationSummary.LastReplicationResult.Name, replicationResult },
        };

      // As in Update, a success also stamps LastSuccessfulReplicationTime with the same UTC time.
      // Other results leave the previous success time in place.
      if( replicationResult == ReplicationSummaryStatus.Success )
      {
        query.Updates.Add( Schema.ReplicationSummary.LastSuccessfulReplicationTime.Name, replicationTime.ToUniversalTime() );
      }

      // No Deleted filter is applied, so logically deleted summaries for this VM are updated too.
      // If there is no summary row, zero rows are affected and the method returns false.
      query.AddWhere( Schema.ReplicationSummary.InfrastructureFk, Comparison.Equals, vmDetails.Id );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "UpdateInterimLastOperationDetails" );
        return command.ExecuteNonQuery() > 0;
      }
    }

    /// <summary>
    ///  Update latest replication status details
    /// </summary>
    /// <param name="virtualMachineHostDetails">Details of the virtual machine</param>
    /// <param name="summary">Replication details of the VM</param>
    /// <returns>True if update operation succeeds, false otherwise</returns>
    public bool UpdateLastOperationDetails( InfrastructureSummary virtualMachineHostDetails, ReplicationSummaryInfo summary )
    {
      // The rows are found through virtualMachineHostDetails.Id, so the caller's object must
      // already carry the infrastructure row id, for example as set by UpsertReplicationSummary.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Update;
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      if( virtualMachineHostDetails == null )
      {
        return false;
      }

      // Besides the job fields, this also overwrites account id and username. Target host and boot
      // columns are not touched.
      query.Updates = new Dictionary<string, object>
        {
          { Schema.ReplicationSummary.LastReplicationJobId.Name, summary.LastReplicationJobId },
          { Schema.ReplicationSummary.LastReplicationTime.Name, summary.LastReplicationTime?.ToUniversalTime() },
          { Schema.ReplicationSummary.LastReplicationResult.Name, summary.LastReplicationResult },
          { Schema.ReplicationSummary.ReplicationAosAccountId.Name, summary.ReplicationAosAccountId },
          { Schema.ReplicationSummary.ReplicationAosUsername.Name, summary.ReplicationAosUsername },
        };

      // A success copies LastReplicationTime into LastSuccessfulReplicationTime. A null
      // LastReplicationTime writes null to both columns.
      if( summary.LastReplicationResult == ReplicationSummaryStatus.Success )
      {
        query.Updates.Add( Schema.ReplicationSummary.LastSuccessfulReplicationTime.Name, summary.LastReplicationTime?.ToUniversalTime() );
      }

      query.AddWhere( Schema.ReplicationSummary.InfrastructureFk, Comparison.Equals, virtualMachineHostDetails.Id );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "UpdateLastOperationDetails" );
        return command.ExecuteNonQuery() > 0;
      }
    }

    /// <summary>
    /// Update boot status
    /// </summary>
    /// <param name="infrastructureId">ID of VM for which boot needs to be updated</param>
    /// <param name="bootStatus">Boot status</param>
    /// <param name="bootedVmId">ID of the VM booted off of this replication</param>
    /// <param name="lastOperationError">last boot-related error, or null if none.</param>
    /// <returns>True if update operation succeeds, false otherwise</returns>
    public bool UpdateBootStatus( string infrastructureId, BootStatus bootStatus, string bootedVmId = null, ErrorMessage lastOperationError = null )
    {
      // Updates every summary row for the given infrastructure id, whether or not it is logically
      // deleted.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Update;
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      // LastOperationError is always written. Omitting the argument stores null and clears any
      // earlier error, while an ErrorMessage is stored as its serialized text.
      query.Updates = new Dictionary<string, object>
      {
        { Schema.ReplicationSummary.BootState.Name, bootStatus },
        { Schema.ReplicationSummary.LastOperationError.Name, lastOperationError == null ? null : dataSerializer.Serialize( lastOperationError, false ) }
      };

      // BootedVmId is written only when supplied. For example, a call with Booted and "vm-2" sets
      // it, and a later call with no id keeps "vm-2".
      if( bootedVmId != null )
      {
        query.Updates.Add( Schema.ReplicationSummary.BootedVmId.Name, bootedVmId );
      }

      query.AddWhere( Schema.ReplicationSummary.InfrastructureFk, Comparison.Equals, infrastructureId );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "UpdateBootStatus" );
        return command.ExecuteNonQuery() > 0;
      }
    }

    /// <summary>
    /// Update replication status
    /// </summary>
    /// <param name="infrastructureId">ID of VM for which replication status needs to be updated</param>
    /// <param name="replicationState">Replication status</param>
    /// <returns>True if update operation succeeds, false otherwise</returns>
    public bool UpdateReplicationStatus( string infrastructureId, ReplicationSummaryStatus replicationState )
    {
      // Writes only the result column. Even a Success here leaves LastSuccessfulReplicationTime
      // and LastReplicationTime unchanged, unlike Update and the operation detail methods.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Update;
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      query.Updates = new Dictionary<string, object>
      {
        { Schema.ReplicationSummary.LastReplicationResult.Name, replicationState }
      };

      query.AddWhere( Schema.ReplicationSummary.InfrastructureFk, Comparison.Equals, infrastructureId );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "UpdateReplicationStatus" );
        return command.ExecuteNonQuery() > 0;
      }
    }

    /// <summary>
    /// Set the replication target host id on all summaries that have none
    /// </summary>
    public void UpsertAosReplicationHostId( string hostId )
    {
      // Gives hostId to every summary row whose host id is missing, with no Deleted filter. Rows
      // that already have a host id keep it.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Update;
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      // The two conditions are joined with Or so that both a null and an empty-string host id
      // count as missing.
      query.AddWhere( Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name, Comparison.Equals, null, ComparisonMode.SqliteDefault,
        LogicOperator.Or );
      query.AddWhere( Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name, Comparison.Equals, "", ComparisonMode.SqliteDefault,
        LogicOperator.Or );
      query.Updates = new Dictionary<string, object>
      {
        { Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name, hostId }
      };

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "UpsertAosReplicationHostId" );
        // The affected row count is discarded, so the caller cannot tell how many rows changed.
        command.ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Get the boot status of the given virtual machine reprented by ID and Name
    /// </summary>
    /// <param name="vm">Virtual amchine for which boot status is required</param>
    /// <param name="includeDeleted">Whether to also return deleted </param>
    /// <returns>ReplicationBootStatus object or null if boot status is not available for the given VM</returns>
    public ReplicationBootStatus Get( VirtualMachineDei vm, bool includeDeleted )
    {
      // Inner-joins the infrastructure table to filter on the VM's id pair. The record is mapped
      // with the plain overload for the summary fields, and the infrastructure columns are read
      // from the reader directly.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.SelectAllColumns();
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      query.AddJoin( JoinType.InnerJoin,
        Schema.Infrastructure.TableName,
        Schema.Infrastructure.Id.Name,
        Comparison.Equals,
        Schema.ReplicationSummary.TableName,
        Schema.ReplicationSummary.InfrastructureFk.Name,
        ComparisonMode.SqliteDefault );
      // Both the virtual machine id and the system id must match. These conditions and the
      // optional Deleted filter are all added through AddWhere.
      query.AddWhere( Schema.Infrastructure.VirtualMachineId, Comparison.Equals, vm.VirtualMachineId );
      query.AddWhere( Schema.Infrastructure.VirtualMachineSystemId, Comparison.Equals, vm.VirtualMachineSystemId );
      if( !includeDeleted )
      {
        query.AddWhere( Schema.ReplicationSummary.Deleted, Comparison.IsNot, true );
      }

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "Get" );
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            var summary = new ReplicationSummaryInfo();
            Map( reader, summary );
            // Read separately because the plain Map overload does not touch LastOperationError.
            // Null or empty text becomes a null error.
            var lastOpRes = this.database.ParseDataRowMember<string>( reader[ Schema.ReplicationSummary.LastOperationError.Name ], false );
            // Built from the first matching row only. BootedVmId is copied here, and the method
            // returns null when no row matches.
            return new ReplicationBootStatus
            {
              ReplicationSummaryStatus = summary.LastReplicationResult,
              BootStatus = summary.BootStatus,
              BootedVmId = summary.BootedVmId,
              VirtualMachineClusterId = this.database.ParseDataRowMember<string>( reader[ Schema.Infrastructure.ClusterId.Name ], false ),
              VirtualMachineId = this.database.ParseDataRowMember<string>( reader[ Schema.Infrastructure.VirtualMachineId.Name ], false ),
              VirtualMachineSystemId = this.database.ParseDataRowMember<string>( reader[ Schema.Infrastructure.VirtualMachineSystemId.Name ], false ),
              LastOperationError = string.IsNullOrEmpty( lastOpRes ) ? null : dataSerializer.Deserialize<ErrorMessage>( lastOpRes )
            };
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Get all the boot statuses and deatils
    /// </summary>
    /// <returns>A list of ReplicationBootStatus for all replicated virtual machines</returns>
    public List<ReplicationBootStatus> GetReplicationBootStatus()
    {
      // Same join as Get(vm, includeDeleted) but with no VM or Deleted filter, so every summary
      // with an infrastructure row is returned. An empty list is returned when there are none.
      var bootStatuses = new List<ReplicationBootStatus>();
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.SelectAllColumns();
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      query.AddJoin( JoinType.InnerJoin,
        Schema.Infrastructure.TableName,
        Schema.Infrastructure.Id.Name,
        Comparison.Equals,
        Schema.ReplicationSummary.TableName,
        Schema.ReplicationSummary.InfrastructureFk.Name,
        ComparisonMode.SqliteDefault );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "GetReplicationBootStatus" );
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            var summary = new ReplicationSummaryInfo();
            Map( reader, summary );
            var lastOpRes = this.database.ParseDataRowMember<string>( reader[ Schema.ReplicationSummary.LastOperationError.Name ], false );
            // Unlike Get(vm, includeDeleted), these entries do not get BootedVmId set.
            bootStatuses.Add( new ReplicationBootStatus
            {
              ReplicationSummaryStatus = summary.LastReplicationResult,
              BootStatus = summary.BootStatus,
              VirtualMachineClusterId = this.database.ParseDataRowMember<string>( reader[ Schema.Infrastructure.ClusterId.Name ], false ),
              VirtualMachineId = this.database.ParseDataRowMember<string>( reader[ Schema.Infrastructure.VirtualMachineId.Name ], false ),
              VirtualMachineSystemId = this.database.ParseDataRowMember<string>( reader[ Schema.Infrastructure.VirtualMachineSystemId.Name ], false ),
              LastOperationError =string.IsNullOrEmpty( lastOpRes ) ? null : dataSerializer.Deserialize<ErrorMessage>( lastOpRes )
            } );
          }
        }
      }

      return bootStatuses;
    }

    /// <summary>
    /// Get the all data needed by VirtualMachineReplicationSummary for the given virtual machine
    /// </summary>
    /// <param name="vm">Virtual machine for the VirtualMachineReplicationSummary data is needed</param>
    /// <returns>VirtualMachineReplicationSummary for the VM</returns>
    public VirtualMachineReplicationSummary GetVirtualMachineReplicationSummary( VirtualMachineDei vm )
    {
      // Uses the same joins as the list version so the richer Map overload has its columns. There
      // is no Deleted filter, and the first matching row is returned, or null if none match.
      IQueryBuilder query = this.database.GetQueryBuilder();
      query.QueryType = QueryType.Select;
      query.SelectAllColumns();
      query.SelectFromTable( Schema.ReplicationSummary.TableName );
      query.AddJoin( JoinType.InnerJoin,
        Schema.Infrastructure.TableName,
        Schema.Infrastructure.Id.Name,
        Comparison.Equals,
        Schema.ReplicationSummary.TableName,
        Schema.ReplicationSummary.InfrastructureFk.Name,
        ComparisonMode.SqliteDefault );
      query.AddJoin( JoinType.LeftJoin,
        Schema.ReplicationTargetHost.TableName,
        Schema.ReplicationTargetHost.ReplicationTargetHostId.Name,
        Comparison.Equals,
        Schema.ReplicationSummary.TableName,
        Schema.ReplicationSummary.ReplicationTargetHostIdFk.Name,
        ComparisonMode.SqliteDefault );
      query.AddWhere( Schema.Infrastructure.VirtualMachineId, Comparison.Equals, vm.VirtualMachineId );
      query.AddWhere( Schema.Infrastructure.VirtualMachineSystemId, Comparison.Equals, vm.VirtualMachineSystemId );

      using( var command = Context.CreateCommand() )
      {
        command.CommandText = query.BuildQuery( "GetVirtualMachineReplicationSummary" );
        using( var reader = command.ExecuteReader() )
        {
          while( reader.Read() )
          {
            var virtualMachineReplicationSummary = new VirtualMachineReplicationSummary();
            Map( reader, virtualMachineReplicationSummary );
            return virtualMachineReplicationSummary;
          }
        }
      }

      return null;
    }

    #endregion
  }
}
