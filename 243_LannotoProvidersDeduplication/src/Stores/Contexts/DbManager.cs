/*
 * Owns one TDatabase instance together with a dedicated PromiseInvokerThread, and routes work on
 * that database through the thread. Start creates the database and thread, then runs a first
 * action synchronously. The Invoke methods send later work to the thread, either queued or
 * awaited. Stop runs an optional last action, disposes the database on the thread, stops the
 * thread and clears both fields so the manager can be started again. The Invoke methods need a
 * started manager, because they use dbThread directly.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using Lannoto.Base.Utilities;

namespace Lannoto.Providers.Deduplication.Stores.Contexts
{
    public class DbManager<TDatabase> where TDatabase : Databases.Database
    {
        /// <summary>
        /// Set by StartThread on the calling thread, or inside the promise by StartThreadAsync, and
        /// reset to default by Stop.
        /// </summary>
        public TDatabase Database;
        private Utils.PromiseInvokerThread dbThread;
        readonly Func<string, ILogProvider, TDatabase> dbFactory;

        public DbManager(Func<string, ILogProvider, TDatabase> dbFactory = null)
        {
            if (dbFactory == null)
            {
                // The default factory calls a TDatabase constructor taking (string, ILogProvider)
                // through reflection, so a type without one fails when the database is created.
                dbFactory = (fullPath, logger) => (TDatabase)Activator.CreateInstance(typeof(TDatabase), fullPath, logger);
            }
            this.dbFactory = dbFactory;
        }

        /// <summary>
        /// Runs only when no thread exists yet. Otherwise dbFunc is skipped and default is
        /// returned, for example 0 when T is int.
        /// </summary>
        public T Start<T>(string name, string dbFullPath, int queueSize, ILogProvider logger, Func<TDatabase, T> dbFunc, Deadline deadline)
        {
            if (dbThread == null)
            {
                StartThread(name, dbFullPath, queueSize, logger, deadline);
                return InvokeAndWait(dbFunc, deadline);
            }
            return default;
        }

        /// <summary>
        /// Does nothing, silently, when a thread is already running.
        /// </summary>
        public void Start(string name, string dbFullPath, int queueSize, ILogProvider logger, Action<TDatabase> dbAction, Deadline deadline)
        {
            if (dbThread == null)
            {
                StartThread(name, dbFullPath, queueSize, logger, deadline);
                InvokeAndWait(dbAction, deadline);
            }
        }

        public void Stop(Deadline deadline)
        {
            Stop(null, deadline);
        }

        public void Stop(Action<TDatabase> action, Deadline deadline)
        {
            // Does nothing when the manager was never started or is already stopped.
            if (dbThread != null)
            {
                    try
                    {
                        // need to instantiate in dbThread so that finalizers get dbThread.
                        InvokeAndWait(db =>
                         {
                             if (db != null)
                             {
                                 try
                                 {
                                     // The finally block disposes the database even if the final
                                     // action throws.
                                     action?.Invoke(db);
                                 }
                                 finally
                                 {
                                     db.Dispose();
                                 }
                             }
                         }, deadline);
                    }
                    finally
                    {
                        try
                        {
                            // The thread is stopped even if the invoke failed, and the inner
                            // finally clears both fields even if Stop throws, so IsStarted ends as
                            // false.
                            dbThread.Stop(deadline);
                        }
                        finally
                        {
                            dbThread = null;
                            Database = default;
                        }
                    }
            }
        }

        public bool IsStarted => dbThread != null;

        void StartThread(string name, string dbFullPath, int queueSize, ILogProvider logger, Deadline deadline)
        {
            // When a previous thread exists, this disposes its database and stops it before
            // anything new is created.
            Stop(deadline);
            // This constructor call runs on the caller's thread. Only work sent through the Invoke
            // methods runs on dbThread.
            Database = dbFactory(dbFullPath, logger);
            dbThread = new Utils.PromiseInvokerThread(name, logger, queueSize);
            dbThread.Start();
            // DbManager is construted on the GUI thread,
            // but the sqlite object needs to be instantiated and used on the same thread
            // in order to prevent InvalidCastException during sqlite transaction.
        }

        /// <summary>
        /// The database is created inside the promise on dbThread, so Database stays default until
        /// that promise has run. The returned AsyncResult tracks the creation.
        /// </summary>
        public Utils.PromiseInvokerThread.AsyncResult StartThreadAsync(string name, int queueSize, Func<TDatabase> createDatabase, ILogProvider logger, Deadline deadline)
        {
            Stop(deadline);
            dbThread = new Utils.PromiseInvokerThread(name, logger, queueSize);
            dbThread.Start();
            return dbThread.InvokeAsync(new Utils.Promise((arg, log, caller) =>
                {
                    Database = createDatabase();
                    return Database;
                })
                , deadline
            );
        }

        /// <summary>
        /// Queues the action without waiting. Failures are traced with the database path and then
        /// rethrown.
        /// </summary>
        public void InvokeLater(Action<TDatabase> action, Deadline deadline)
        {
            try
            {
                dbThread.InvokeLater(action, deadline, Database);
            }
            catch (Exception)
            {
                dbThread?.Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Failed invoking on: " + Database.Path);
                throw;
            }
        }

        /// <summary>
        /// Blocks until the action completes on dbThread or the deadline applies, and passes
        /// Database as the argument.
        /// </summary>
        public void InvokeAndWait(Action<TDatabase> action, Deadline deadline)
        {
            try
            {
                dbThread.InvokeAndWait(action, deadline, Database);
            }
            catch (Exception)
            {
                dbThread?.Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Failed invoking on: " + Database.Path);
                throw;
            }
        }

        public T InvokeAndWait<T>(Func<TDatabase, T> fn, Deadline deadline)
        {
            try
            {
                return dbThread.InvokeAndWait(fn, deadline, Database);
            }
            catch (Exception)
            {
                dbThread?.Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Failed invoking on: " + Database.Path);
                throw;
            }
        }
    }
}
