/*
 * Records audit entries in a database table and reads them back. Entries are written either at
 * once through Insert, or queued through SafeInsert and written later by a one-second timer. The
 * constructor creates the table before starting the timer, so queued writes do not run before the
 * schema exists. The queue list is shared between callers and the timer thread and is guarded by
 * locking on it. The queries dictionary is also locked, and maps each GUID string handed out by
 * BeginQuery to its AuditEntryQuery until EndQuery removes it.
 */
namespace Lannoto.Providers.History.Audit {

  #region Using Directives

  using Lannoto.Contracts.Data.Audit;
  using Lannoto.Contracts.Data.Database;
  using Lannoto.Contracts.Data.Database.Enums;
  using Lannoto.Contracts.Interfaces.Database;
  using Lannoto.Contracts.Interfaces.History;
  using Lannoto.Contracts.Interfaces.Logging;
  using Helpers;

  using System;
  using System.Collections.Generic;
  using System.Timers;

  #endregion

  public class AuditEntryProvider : IAuditEntryProvider {
    #region Fields

    private readonly IDatabase database;
    private readonly ConnectionStringDetails connectionStringDetails;
    private readonly ILogProvider logProvider;
    private readonly string typeName;
    /// <summary>
    /// Open paged queries keyed by the GUID string from BeginQuery; entries stay here until
    /// EndQuery removes them.
    /// </summary>
    private readonly Dictionary<string, AuditEntryQuery> queries = new Dictionary<string, AuditEntryQuery>();
    /// <summary>
    /// FIFO buffer filled by SafeInsert and drained from index 0 by the timer; every access locks
    /// on this list.
    /// </summary>
    private readonly List<AuditEntry> queue = new List<AuditEntry>();
    private readonly Timer monitorQueue = new Timer();
    #endregion

    #region Constructors

    public AuditEntryProvider(IDatabase database, ConnectionStringDetails connectionStringDetails, ILogProvider logProvider = null) {
      if (database == null) { throw new ArgumentNullException("database"); }
      if (connectionStringDetails == null) { throw new ArgumentNullException("connectionStringDetails"); }

      this.connectionStringDetails = connectionStringDetails;
      this.database = database;
      // A null log provider is replaced by BlankLogProvider so the Trace calls below need no null
      // checks.
      this.logProvider = logProvider ?? new BlankLogProvider();

      // Each tick writes every entry queued at that time, so entries reach the table within about
      // a second of being queued.
      monitorQueue.Interval = 1000; // 1 second
      monitorQueue.Enabled = false;
      monitorQueue.Elapsed += (MonitorQueueElapsed);

      typeName = this.GetType().FullName;

      // Schema setup runs before Begin so the first timer tick finds the table in place.
      CreateAuditTrail();
      UpdateAuditTrail();

      this.Begin();
    }
    #endregion
    
    private void CreateAuditTrail() {
      using (var context = database.GetContext(connectionStringDetails)) {
        // A user version of 0 is treated as an unversioned store and stamped with version 1 before
        // the table is created.
        if (context.GetUserVersion() == 0) {
          context.SetUserVersion(1);
        }

        context.CreateTableIfNotExists(Schema.AuditEntry.TableName,
                                       new List<FieldProperty> {
                                         Schema.AuditEntry.AuditId,
                                         Schema.AuditEntry.AuditTime,
                                         Schema.AuditEntry.User,
                                         Schema.AuditEntry.SessionType,
                                         Schema.AuditEntry.MethodName,
                                         Schema.AuditEntry.Parameters,
                                         Schema.AuditEntry.Result,
                                         Schema.AuditEntry.IpAddress,
                                         Schema.AuditEntry.MachineName
                                       });

        context.Commit();
      }
    }

    private void UpdateAuditTrail() {
      using (var context = database.GetContext(connectionStringDetails)) {
        if (context.GetUserVersion() == 0) {
          context.SetUserVersion(1);
        }
      }
    }

    /// <summary>
    /// Read under the queue lock so the count agrees with concurrent SafeInsert calls and timer
    /// removals.
    /// </summary>
    public int QueuedAuditEntriesCount {
      get {
        lock (queue) {
          return queue.Count;
        }
      }
    }

    public void Begin() {
      monitorQueue.Enabled = true;
      monitorQueue.Start();
      logProvider.Trace(typeName, "Start Monitoring Queue");
    }

    /// <summary>
    /// Only the timer stops; entries still queued stay in the list and are written after Begin is
    /// called again.
    /// </summary>
    public void End() {
      monitorQueue.Stop();
      monitorQueue.Enabled = false;
      logProvider.Trace(typeName, "Stop Monitoring Queue");
    }



    /// <summary>
    /// Runs on a timer thread; when Insert throws here, the entry it removed is put back at the
    /// front and the rest wait for a later tick.
    /// </summary>
    private void MonitorQueueElapsed(object sender, ElapsedEventArgs e) {
      AuditEntry auditEntry;

      // The loop drains until Dequeue reports QueueIsEmpty, so entries added by SafeInsert while
      // it runs are written in the same tick.
      while (Dequeue(out auditEntry) == DequeueResult.Dequeued) {
        logProvider.Trace(typeName, string.Format("Dequeued Audit Entry with ID {0}", auditEntry.AuditId));
        try {
          Insert(auditEntry);
        } catch (Exception ex) {
          lock (queue) {
            queue.Insert(0, auditEntry);
          }
          logProvider.Trace(typeName, string.Format("Audit Entry with ID {0} not written, requeued: {1}", auditEntry.AuditId, ex.Message));
          return;
        }
      }
    }

    private DequeueResult Dequeue(out AuditEntry auditEntry) {
      auditEntry = null;
      lock (queue) {
        // The property takes the same lock again, which Monitor allows on the thread that already
        // holds it.
        if (QueuedAuditEntriesCount > 0) {
          // Removing from index 0 keeps entries in the order SafeInsert added them.
          auditEntry = queue[0];
          queue.RemoveAt(0);
          return DequeueResult.Dequeued;
        }

        return DequeueResult.QueueIsEmpty;
      }
    }

    /// <summary>
    /// Returns without touching the database; the timer writes the entry later, so a failed write
    /// shows up only in the trace log.
    /// </summary>
    public void SafeInsert(AuditEntry auditEntry) {
      lock (queue) {
        queue.Add(auditEntry);
        logProvider.Trace(typeName, string.Format("Enqueued Audit Entry with ID {0}", auditEntry.AuditId));
      }
    }

    public AuditEntry Get(string auditId) {
      var queryBuilder = database.GetQueryBuilder();

      queryBuilder.SelectAllColumns();
      queryBuilder.SelectFromTable(Schema.AuditEntry.TableName);
      queryBuilder.AddWhere(Schema.AuditEntry.AuditId.Name,
                            Comparison.Equals,
                            auditId);

      using (var context = database.GetContext(connectionStringDetails, true)) {
        var dataTable = context.ExecuteQuery(queryBuilder.BuildQuery());
        // An ID with no matching row yields null; when several rows match, only the first is
        // mapped.
        if (dataTable.Rows.Count == 0) { return null; }

        return Map.AuditEntry(dataTable.Rows[0], database);
      }
    }

    public string Insert(AuditEntry auditEntry) {
      // A null entry is rejected with a coded exception before any context is opened.
      if (auditEntry == null) { throw new Exception("ALTERR_HISTORYPROVIDER_001"); }

      using (var context = database.GetContext(connectionStringDetails)) {
        var queryBuilder = database.GetQueryBuilder();

        queryBuilder.QueryType = QueryType.Insert;
        queryBuilder.SelectFromTable(Schema.AuditEntry.TableName);
        queryBuilder.Inserts = Map.AuditEntryValues(auditEntry);

        // Each call commits in its own context; the returned value is the AuditId the caller
        // supplied, not one generated here.
        context.ExecuteNonQuery(queryBuilder.BuildQuery());
        context.Commit();
        return auditEntry.AuditId;
      }
    }

    public string BeginQuery(DateTime? from = null, DateTime? to = null, AuditEntryQueryParameters auditEntryQueryParameters = null) {
      // A fresh GUID per call keeps handles unique, so Dictionary.Add does not meet a duplicate
      // key.
      var queryGuid = Guid.NewGuid().ToString();
      var query = new AuditEntryQuery(database, connectionStringDetails, from, to, auditEntryQueryParameters);

      lock (queries) {
        queries.Add(queryGuid, query);
      }

      return queryGuid;
    }

    public List<AuditEntry> GetNew(string queryGuid, out bool moreAvailable, int maxItems = int.MaxValue) {
      moreAvailable = false;

      AuditEntryQuery auditEntryQuery;

      // Only the lookup is under the lock; the fetch runs outside it so one slow query does not
      // block other handles.
      lock (queries) {
        if (!queries.ContainsKey(queryGuid)) { throw new Exception("ALTERR_HISTORYPROVIDER_002"); }
        auditEntryQuery = queries[queryGuid];
      }

      // GetNew and GetNext differ only in the final flag passed to AuditEntryQuery.GetNext and in
      // their error codes.
      return auditEntryQuery.GetNext(out moreAvailable, maxItems, true);
    }


    public List<AuditEntry> GetNext(string queryGuid, out bool moreAvailable, int maxItems = int.MaxValue) {
      moreAvailable = false;
      AuditEntryQuery auditEntryQuery;

      lock (queries) {
        if (!queries.ContainsKey(queryGuid)) { throw new Exception("ALTERR_HISTORYPROVIDER_003"); }
        auditEntryQuery = queries[queryGuid];
      }

      return auditEntryQuery.GetNext(out moreAvailable, maxItems, false);
    }

    public void EndQuery(string queryGuid) {
      lock (queries) {
        // Ending an unknown or already ended handle does nothing.
        if (queries.ContainsKey(queryGuid)) {
          queries.Remove(queryGuid);
        }
      }
    }

    #region Nested type: DequeueResult
    /// <summary>
    /// Tells the timer loop whether Dequeue produced an entry, since the out value is left null
    /// when the queue is empty.
    /// </summary>
    private enum DequeueResult {
      QueueIsEmpty,
      Dequeued
    }
    #endregion
  }
}
