/*
 * Creates and upgrades the tables and the combined view that hold per-virtual-machine summary
 * data, working through contexts opened from the stored database and connection details.
 * CreateVirtualMachineSummarySchema makes any missing tables and the view, and stamps a database
 * whose user version is 0 with version 8. UpdateVirtualMachineSummarySchema brings an existing
 * database forward in two passes: steps gated on the stored version, then additions of any column
 * it finds missing. It also rebuilds InfrastructureSummary when that table has a primary key, and
 * the unconfigured table when it has none. Both methods take the view's SQL from
 * GetVirtualMachineSummaryViewSqlStatement, which unions configured machines with the unconfigured
 * machines not already listed as configured.
 */
namespace Lannoto.Providers.History.Summary
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Linq;

  using Helpers;
  using Lannoto.Contracts.Data.Database;
  using Lannoto.Contracts.Data.Database.Enums;
  using Lannoto.Contracts.Interfaces.Database;


  /// <summary>
  /// Base for summary providers, with its two dependencies kept protected so derived classes can
  /// open contexts the same way. Each public method opens, uses and disposes its own context, so no
  /// connection state carries over from one call to the next. On a new database
  /// CreateVirtualMachineSummarySchema has to run before UpdateVirtualMachineSummarySchema, because
  /// the update reads the column names and primary keys of tables that only the create step makes.
  /// </summary>
  public class VirtualMachineSummaryProviderBase
  {
    /// <summary>
    /// Source of every context and query builder used here. A fresh query builder is taken for each
    /// SELECT, so the clauses of the separate queries never mix.
    /// </summary>
    protected readonly IDatabase database;

    /// <summary>
    /// Passed unchanged to each GetContext call, so both schema methods act on the same database.
    /// </summary>
    protected readonly ConnectionStringDetails connectionStringDetails;

    /// <summary>
    /// Rejects a null dependency at construction, so later methods can use both fields without
    /// checking them again.
    /// </summary>
    public VirtualMachineSummaryProviderBase(IDatabase database, ConnectionStringDetails connectionStringDetails)
    {
      if (database == null)
      {
        throw new ArgumentNullException(nameof(database));
      }

      if (connectionStringDetails == null)
      {
        throw new ArgumentNullException(nameof(connectionStringDetails));
      }

      this.database = database;
      this.connectionStringDetails = connectionStringDetails;
    }

    public void CreateVirtualMachineSummarySchema()
    {
      // The using block disposes the context even when a table creation throws. In that case the
      // Commit at the end is never reached.
      using (var context = this.database.GetContext(this.connectionStringDetails))
      {
        // Only a database whose user version is still 0 is stamped with 8, the same number the
        // update path finishes on. Tables made here come from the current field lists, so marking
        // them as current makes UpdateVirtualMachineSummarySchema skip its version-gated steps,
        // which add columns without checking whether they already exist. A nonzero version is left
        // as it is, for the update method to handle.
        if (context.GetUserVersion() == 0)
        {
          context.SetUserVersion(8);
        }

        // First throws InvalidOperationException when the field list has no entry named exactly
        // RowId (ordinal, case-sensitive match). Otherwise that single entry is removed and the
        // configured table is created without it. The ToList copy means only the local list loses
        // the entry, not Schema's own list.
        var configuredFields = Schema.ConfiguredVirtualMachine.Fields.ToList();
        var rowIDField = configuredFields.First(x => x.Name == "RowId");
        configuredFields.Remove(rowIDField);

        var unconfiguredFields = Schema.UnconfiguredVirtualMachine.Fields.ToList();

        // CreateTableIfNotExists leaves an existing table alone even if its columns are out of
        // date. Bringing older tables forward is left to UpdateVirtualMachineSummarySchema.
        context.CreateTableIfNotExists(Schema.ConfiguredVirtualMachine.TableName, configuredFields);
        context.CreateTableIfNotExists(Schema.UnconfiguredVirtualMachine.TableName, unconfiguredFields);
        context.CreateTableIfNotExists(Schema.InfrastructureSummary.TableName, Schema.InfrastructureSummary.Fields.ToList());
        context.CreateTableIfNotExists(Schema.ActiveInstantBoot.TableName, Schema.ActiveInstantBoot.Fields.ToList());
        context.CreateTableIfNotExists(Schema.SchedulePromise.TableName, Schema.SchedulePromise.Fields.ToList());
        // The view is created last because its SQL selects from the configured and unconfigured
        // tables made just above.
        context.CreateViewIfNotExists(Schema.VirtualMachineSummaryView.ViewName, GetVirtualMachineSummaryViewSqlStatement());

        // A single Commit follows every step. If any earlier call throws, it is skipped.
        context.Commit();
      }
    }

    /// <summary>
    /// Builds the view's SQL as text: all configured rows, UNIONed with the unconfigured rows that
    /// have no configured counterpart. UNION pairs columns by position, so both SELECT lists must
    /// have the same length and order. Adding a column to the view therefore means adding it to the
    /// configured list and putting a matching entry, usually "NULL", at the same position in the
    /// unconfigured list. UNION rather than UNION ALL also drops rows that are identical in every
    /// column.
    /// </summary>
    private string GetVirtualMachineSummaryViewSqlStatement()
    {
      var configuredQueryBuilder = this.database.GetQueryBuilder();

      // The order here sets the view's column order, and the unconfigured list below must mirror
      // it slot for slot. HostId, ClusterId and VirtualMachineId are given by FullName, and the
      // rest by Name.
      configuredQueryBuilder.SelectColumns(Schema.ConfiguredVirtualMachine.HostId.FullName,
        Schema.ConfiguredVirtualMachine.ClusterId.FullName,
        Schema.ConfiguredVirtualMachine.HostType.Name,
        Schema.ConfiguredVirtualMachine.HostName.Name,
        Schema.ConfiguredVirtualMachine.HostLabel.Name,
        Schema.ConfiguredVirtualMachine.HostAddress.Name,
        Schema.ConfiguredVirtualMachine.VirtualMachineId.FullName,
        Schema.ConfiguredVirtualMachine.VirtualMachineSystemId.Name,
        Schema.ConfiguredVirtualMachine.VirtualMachineType.Name,
        Schema.ConfiguredVirtualMachine.VirtualMachineName.Name,
        Schema.ConfiguredVirtualMachine.LastBackupResult.Name,
        Schema.ConfiguredVirtualMachine.LastBackupHasWarnings.Name,
        Schema.ConfiguredVirtualMachine.LastBackupTime.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedBackupTime.Name,
        Schema.ConfiguredVirtualMachine.LastBackupLocation.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedBackupLocation.Name,
        Schema.ConfiguredVirtualMachine.NextBackupTime.Name,
        Schema.ConfiguredVirtualMachine.TotalBackupSize.Name,
        Schema.ConfiguredVirtualMachine.LastBackupOriginalTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedBackupOriginalTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastBackupProcessedTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedBackupProcessedTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastBackupDuration.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedBackupDuration.Name,
        Schema.ConfiguredVirtualMachine.LastBackupInfo.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyResult.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyHasWarnings.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyTime.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTime.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyLocation.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyLocation.Name,
        Schema.ConfiguredVirtualMachine.NextOffsiteCopyTime.Name,
        Schema.ConfiguredVirtualMachine.TotalOffsiteCopySize.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyOriginalTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyOriginalTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyProcessedTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyProcessedTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyDuration.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyDuration.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyInfo.Name,
        Schema.ConfiguredVirtualMachine.Configured.Name,
        Schema.ConfiguredVirtualMachine.MarkedForDeletion.Name,
        Schema.ConfiguredVirtualMachine.HostRemoved.Name,
        Schema.ConfiguredVirtualMachine.LastBackupJobId.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyJobId.Name,
        Schema.ConfiguredVirtualMachine.LastBackupTotalVmSourceSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalVmSourceSize.Name,
        Schema.ConfiguredVirtualMachine.LastBackupTotalLatestSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalLatestSize.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalVmSourceSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalVmSourceSize.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalLatestSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalLatestSize.Name,
        Schema.ConfiguredVirtualMachine.LastBackupScheduleTime.Name,
        Schema.ConfiguredVirtualMachine.LastOffsiteCopyScheduleTime.Name,
        Schema.ConfiguredVirtualMachine.LastVerificationJobId.Name,
        Schema.ConfiguredVirtualMachine.LastVerificationResult.Name,
        Schema.ConfiguredVirtualMachine.LastVerificationType.Name,
        Schema.ConfiguredVirtualMachine.LastVerificationTime.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedVerificationType.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedVerificationTime.Name,
        Schema.ConfiguredVirtualMachine.LastVerificationScheduleTime.Name,
        Schema.ConfiguredVirtualMachine.NextVerificationTime.Name,
        Schema.ConfiguredVirtualMachine.LastBackupIsInterim.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyResult.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyHasWarnings.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTime.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyLocation.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyLocation.Name,
        Schema.ConfiguredVirtualMachine.TotalSecondOffsiteCopySize.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyOriginalTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyOriginalTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyProcessedTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyProcessedTransferSize.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyDuration.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyDuration.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyInfo.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyJobId.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalVmSourceSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalVmSourceSize.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalLatestSize.Name,
        Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalLatestSize.Name,
        Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyScheduleTime.Name,
        Schema.ConfiguredVirtualMachine.FirstOffsiteBackupLocationPoolId.Name,
        Schema.ConfiguredVirtualMachine.SecondOffsiteBackupLocationPoolId.Name,
        Schema.ConfiguredVirtualMachine.ImmutableExpiryDate.Name);

      // Only the configured table is read in this SELECT, and it has no WHERE, so every configured
      // row reaches the view.
      configuredQueryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);

      // BuildQuery returns SQL text, which is spliced into the final statement below rather than
      // executed here.
      var configuredTableQuerySql = configuredQueryBuilder.BuildQuery(nameof(this.GetVirtualMachineSummaryViewSqlStatement));

      var unconfiguredQueryBuilder = this.database.GetQueryBuilder();

      // Positional mirror of the configured list. The host columns, the machine's system id, type
      // and name, and the Configured, MarkedForDeletion and HostRemoved flags come from the
      // unconfigured table, and every other slot is the literal NULL. For example, the seventh
      // slot is VirtualMachineId in the configured list but NULL here, so unconfigured machines
      // appear in the view with no VirtualMachineId, and all their backup, offsite copy and
      // verification columns are null.
      unconfiguredQueryBuilder.SelectColumns(Schema.UnconfiguredVirtualMachine.HostId.FullName,
        Schema.UnconfiguredVirtualMachine.ClusterId.FullName,
        Schema.UnconfiguredVirtualMachine.HostType.Name,
        Schema.UnconfiguredVirtualMachine.HostName.Name,
        Schema.UnconfiguredVirtualMachine.HostLabel.Name,
        Schema.UnconfiguredVirtualMachine.HostAddress.Name,
        "NULL",
        Schema.UnconfiguredVirtualMachine.VirtualMachineSystemId.Name,
        Schema.UnconfiguredVirtualMachine.VirtualMachineType.Name,
        Schema.UnconfiguredVirtualMachine.VirtualMachineName.Name,
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        Schema.UnconfiguredVirtualMachine.Configured.Name,
        Schema.UnconfiguredVirtualMachine.MarkedForDeletion.Name,
        Schema.UnconfiguredVirtualMachine.HostRemoved.Name,
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL",
        "NULL");

      // This builder gets no AddWhere call. Its filter is appended later as raw text when the two
      // queries are joined.
      unconfiguredQueryBuilder.SelectFromTable(Schema.UnconfiguredVirtualMachine.TableName);

      // the select which checks that the VM in the unconfigured table isn't in the configured table
      var innerSelectQueryBuilder = this.database.GetQueryBuilder();

      // Selects the constant 1 because NOT EXISTS only tests whether any row matches, not what the
      // row holds.
      innerSelectQueryBuilder.SelectColumn("1");

      innerSelectQueryBuilder.SelectFromTable(Schema.ConfiguredVirtualMachine.TableName);

      // Correlated condition. Each configured row is compared with the outer unconfigured row,
      // with the right-hand side given as a column reference rather than a literal value, so the
      // match is re-evaluated for every unconfigured row.
      innerSelectQueryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.ClusterId.FullName,
        Comparison.Equals,
        new ColumnProperty { ColumnName = Schema.UnconfiguredVirtualMachine.ClusterId.FullName },
        ComparisonMode.SqliteDefault,
        LogicOperator.And);

      // A configured row matches only when both ClusterId and VirtualMachineSystemId are equal.
      // For example, an unconfigured row with cluster A and system id X is hidden when a
      // configured row has A and X. It is kept when the only configured row with X is in cluster
      // B.
      innerSelectQueryBuilder.AddWhere(Schema.ConfiguredVirtualMachine.VirtualMachineSystemId.FullName,
        Comparison.Equals,
        new ColumnProperty { ColumnName = Schema.UnconfiguredVirtualMachine.VirtualMachineSystemId.FullName },
        ComparisonMode.SqliteDefault,
        LogicOperator.And);

      // The NOT EXISTS clause is spliced onto the end of the unconfigured query's text. This gives
      // a single WHERE only because that builder has no conditions of its own.
      var innerSelectQuerySql = $"{unconfiguredQueryBuilder.BuildQuery(nameof(this.GetVirtualMachineSummaryViewSqlStatement))} WHERE NOT EXISTS ({innerSelectQueryBuilder.BuildQuery(nameof(this.GetVirtualMachineSummaryViewSqlStatement))})";

      // The configured SELECT comes first, so in SQLite the view's column names are taken from its
      // column list.
      return $"{configuredTableQuerySql} UNION {innerSelectQuerySql}";
    }

    #region Schema updates

    /// <summary>
    /// Upgrades an existing database in two passes. The version-gated blocks compare the stored
    /// user version with each step number using &lt;=, so a database at version 2 runs the blocks
    /// for 2, 3, 4, 5 and 7, in that order. The presence-checked blocks then add any listed column
    /// that is missing from the live table, whatever the version. Every branch that changes the
    /// schema sets columnAdded, and only that flag leads to the view rebuild, the version stamp and
    /// the Commit.
    /// </summary>
    public void UpdateVirtualMachineSummarySchema()
    {
      // Starts false and is only ever set to true. It decides whether the final rebuild and Commit
      // happen.
      var columnAdded = false;

      using (var context = this.database.GetContext(this.connectionStringDetails))
      {
        // Versions 0 and 1 change no columns here; the flag alone makes sure the view is rebuilt
        // and the version moved to 8. GetUserVersion is read again for each test, but nothing
        // before the end changes it, so every test sees the same value.
        if (context.GetUserVersion() == 0)
        {
          columnAdded = true;
        }

        if (context.GetUserVersion() <= 1)
        {
          columnAdded = true;
        }

        // Adds ten last-attempted backup and offsite copy columns to the configured table without
        // first checking for them. Running this block relies on a version of 2 or lower meaning
        // those columns are absent.
        if (context.GetUserVersion() <= 2)
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedBackupTime.Name, "Text");
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedBackupLocation.Name, "Text");
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedBackupOriginalTransferSize.Name, "Integer");
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedBackupProcessedTransferSize.Name, "Integer");
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedBackupDuration.Name, "Integer");
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTime.Name, "Text");
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyLocation.Name, "Text");
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyOriginalTransferSize.Name, "Integer");
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyProcessedTransferSize.Name, "Integer");
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyDuration.Name, "Integer");
          columnAdded = true;
        }

        // Version 3 has no column change of its own here; it only sets the flag.
        if (context.GetUserVersion() <= 3)
        {
          columnAdded = true;
        }

        // HostLabel has to exist before the unconfigured-table rebuild further down, because that
        // rebuild selects every listed field from the old table.
        if (context.GetUserVersion() <= 4)
        {
          context.AddColumn(Schema.UnconfiguredVirtualMachine.TableName, Schema.UnconfiguredVirtualMachine.HostLabel.Name, "Text");
          columnAdded = true;
        }

        // HostRemoved is added to both tables because the view selects it from each side of the
        // UNION.
        if (context.GetUserVersion() <= 5)
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.HostRemoved.Name, "Integer");
          context.AddColumn(Schema.UnconfiguredVirtualMachine.TableName, Schema.UnconfiguredVirtualMachine.HostRemoved.Name, "Integer");
          columnAdded = true;
        }

        // Versions 6 and 7 only set the flag. As a result, any database below version 8 ends with
        // columnAdded true and is restamped.
        if (context.GetUserVersion() <= 7)
        {
          columnAdded = true;
        }

        // Column names are read once, after the version-gated additions, so the checks below see
        // those columns as present. Each check compares names case-insensitively, as SQLite does,
        // so a column stored with different letter case is not added a second time.
        var columns = context.GetColumnNames(Schema.ConfiguredVirtualMachine.TableName).ToList();

        // From here on, each missing column is added with its own SQL type. SQLite treats type
        // names case-insensitively, so TEXT and Text mean the same.
        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastBackupJobId.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastBackupJobId.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastOffsiteCopyJobId.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastOffsiteCopyJobId.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastBackupTotalVmSourceSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastBackupTotalVmSourceSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastBackupTotalLatestSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastBackupTotalLatestSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalVmSourceSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalVmSourceSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalLatestSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedBackupTotalLatestSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalVmSourceSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalVmSourceSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalLatestSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastOffsiteCopyTotalLatestSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalVmSourceSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalVmSourceSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalLatestSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedOffsiteCopyTotalLatestSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastBackupScheduleTime.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastBackupScheduleTime.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastOffsiteCopyScheduleTime.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastOffsiteCopyScheduleTime.Name, "TEXT");
          columnAdded = true;
        }

        //Add verification columns
        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastVerificationJobId.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastVerificationJobId.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastVerificationResult.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastVerificationResult.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastVerificationType.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastVerificationType.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastVerificationTime.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastVerificationTime.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedVerificationType.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedVerificationType.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedVerificationTime.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedVerificationTime.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastVerificationScheduleTime.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastVerificationScheduleTime.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.NextVerificationTime.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.NextVerificationTime.Name, "TEXT");
          columnAdded = true;
        }

        // The checks are independent, so a table missing only some of these columns gains just
        // those. The name list is not re-read, and each name appears in only one check.
        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastBackupIsInterim.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastBackupIsInterim.Name, "INTEGER");
          columnAdded = true;
        }

        // The second offsite copy columns are checked one at a time, so a table that already holds
        // some of them gains only the rest.
        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTime.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyLocation.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyLocation.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyOriginalTransferSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyOriginalTransferSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyProcessedTransferSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyProcessedTransferSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyDuration.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyDuration.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyJobId.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyJobId.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalVmSourceSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalVmSourceSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalLatestSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTotalLatestSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalVmSourceSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalVmSourceSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalLatestSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastAttemptedSecondOffsiteCopyTotalLatestSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyScheduleTime.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyScheduleTime.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.FirstOffsiteBackupLocationPoolId.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.FirstOffsiteBackupLocationPoolId.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.SecondOffsiteBackupLocationPoolId.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.SecondOffsiteBackupLocationPoolId.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyResult.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyResult.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTime.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyTime.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyLocation.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyLocation.Name, "TEXT");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.TotalSecondOffsiteCopySize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.TotalSecondOffsiteCopySize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyOriginalTransferSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyOriginalTransferSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyProcessedTransferSize.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyProcessedTransferSize.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyDuration.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyDuration.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyInfo.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyInfo.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastOffsiteCopyHasWarnings.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastOffsiteCopyHasWarnings.Name, "INTEGER");
          columnAdded = true;
        }

        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyHasWarnings.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.LastSecondOffsiteCopyHasWarnings.Name, "INTEGER");
          columnAdded = true;
        }

        // ImmutableExpiryDate is the last configured-table check, and its column is also the final
        // slot of the view's configured SELECT.
        if (!columns.Any(x => x.Equals(Schema.ConfiguredVirtualMachine.ImmutableExpiryDate.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ConfiguredVirtualMachine.TableName, Schema.ConfiguredVirtualMachine.ImmutableExpiryDate.Name, "TEXT");
          columnAdded = true;
        }

        // A separate name list is read for InfrastructureSummary, since the list read earlier
        // belongs to the configured table.
        var infrastructureSummaryColumns = context.GetColumnNames(Schema.InfrastructureSummary.TableName).ToList();

        // MigratedClusterId is added before the rebuild below because that rebuild selects every
        // listed field from the old table, and selecting a column that does not exist is an SQL
        // error.
        if (!infrastructureSummaryColumns.Any(x => x.Equals(Schema.InfrastructureSummary.MigratedClusterId.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.InfrastructureSummary.TableName, Schema.InfrastructureSummary.MigratedClusterId.Name, "TEXT");
          columnAdded = true;
        }

        // Rebuilds InfrastructureSummary when it reports any primary key: rename the table,
        // recreate it from the field list, copy the rows, then drop the old copy.
        // CreateTableIfNotExists does create a table here, because the rename freed the name. On
        // later runs this branch stays skipped only while the table built from Fields reports no
        // primary key.
        if (context.GetPrimarayKeys(Schema.InfrastructureSummary.TableName).Any())
        {
          // A fixed name, so a table already called tempIS would make the rename fail.
          const string TempTableName = "tempIS";
          context.ExecuteQuery($"ALTER TABLE {Schema.InfrastructureSummary.TableName} RENAME TO {TempTableName};");
          context.CreateTableIfNotExists(Schema.InfrastructureSummary.TableName, Schema.InfrastructureSummary.Fields);
          // The same comma-separated list is used for the INSERT target and the SELECT source, so
          // columns are copied by name. Any column of the old table that is not in Fields is lost
          // when tempIS is dropped.
          var columnNames = string.Join(",", Schema.InfrastructureSummary.Fields.Select(s => s.Name));
          context.ExecuteQuery($"INSERT INTO {Schema.InfrastructureSummary.TableName} ({columnNames}) SELECT {columnNames} FROM {TempTableName};");
          context.ExecuteQuery($"DROP table {TempTableName};");
          columnAdded = true;
        }

        // The opposite test: the unconfigured table is rebuilt from its field list when it reports
        // no primary key. The view selects from this table, so it is dropped before the rename and
        // recreated on the new table before tempVM is dropped. This DROP VIEW has no IF EXISTS, so
        // the view must already exist.
        if (!context.GetPrimarayKeys(Schema.UnconfiguredVirtualMachine.TableName).Any())
        {
          context.ExecuteQuery($"DROP VIEW {Schema.VirtualMachineSummaryView.ViewName};");
          context.ExecuteQuery($"ALTER TABLE {Schema.UnconfiguredVirtualMachine.TableName} RENAME TO tempVM;");
          context.CreateTableIfNotExists(Schema.UnconfiguredVirtualMachine.TableName, Schema.UnconfiguredVirtualMachine.Fields);
          // The view is recreated before the rows are copied. A view stores only its query, so its
          // definition does not depend on the table's contents.
          context.CreateViewIfNotExists(Schema.VirtualMachineSummaryView.ViewName, this.GetVirtualMachineSummaryViewSqlStatement());
          // Copies rows by the field list's names. This relies on HostLabel and HostRemoved
          // already being in the old table, whether they were added by the version steps above or
          // were there before.
          context.ExecuteQuery($"Insert into {Schema.UnconfiguredVirtualMachine.TableName} ({string.Join(",", Schema.UnconfiguredVirtualMachine.Fields.Select(s => s.Name))} ) Select {string.Join(",", Schema.UnconfiguredVirtualMachine.Fields.Select(s => s.Name))} FROM tempVM;");
          context.ExecuteQuery("DROP table tempVM;");
          columnAdded = true;
        }

        // ActiveInstantBoot's column names are read inline, as only one of its columns is checked.
        if (!context.GetColumnNames(Schema.ActiveInstantBoot.TableName).ToList().Any(x => x.Equals(Schema.ActiveInstantBoot.RestoredHostOsType.Name, StringComparison.OrdinalIgnoreCase)))
        {
          context.AddColumn(Schema.ActiveInstantBoot.TableName, Schema.ActiveInstantBoot.RestoredHostOsType.Name, "TEXT");
          columnAdded = true;
        }

        // Any schema change ends here. The view is dropped and recreated from freshly built SQL so
        // it selects the current columns, the version is set to 8, and the work is committed. When
        // nothing changed there is no Commit, and since every altering branch sets the flag, no
        // change misses it.
        if (columnAdded)
        {
          context.DropView(Schema.VirtualMachineSummaryView.ViewName);
          context.CreateViewIfNotExists(Schema.VirtualMachineSummaryView.ViewName, this.GetVirtualMachineSummaryViewSqlStatement());
          // Matches the value stamped by CreateVirtualMachineSummarySchema. On a later run every
          // version-gated block is skipped, and once all columns are present and neither
          // primary-key test fires, the method changes nothing.
          context.SetUserVersion(8);
          context.Commit();
        }
      }
    }

    #endregion
  }
}
