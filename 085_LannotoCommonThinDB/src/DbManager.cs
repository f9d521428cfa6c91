using Lannoto.Common.Core;
using Lannoto.Common.Tracing;
using System;

namespace Lannoto.Common.ThinDB
{
   /// <summary>
   /// Manages lifetime and operations of a database:
   ///    - Opening a database and creates the thread to invoked database operations on.
   ///    - Closing a database and joins the thread.
   ///    - Thread-safe invokers and invoke and waiters.
   ///       - Exception propagation from database operation.
   ///       - Logging of database exception with trace.
   /// </summary>
   public class DbManager<TDatabase> where TDatabase : Database
   {
      /// <summary>
      /// Only touched from the worker thread once started; null again after Stop, so invokers then
      /// fail on the Database.Path trace line.
      /// </summary>
      public TDatabase Database;

      private readonly Func<string, TDatabase> dbFactory;
      private PromiseInvokerThread dbThread;

      /// <summary>
      /// Without a factory, TDatabase must have a public constructor taking the full path, or
      /// Activator fails at start.
      /// </summary>
      public DbManager(Func<string, TDatabase> dbFactory = null)
      {
         if (dbFactory == null)
            dbFactory = fullPath => (TDatabase) Activator.CreateInstance(typeof(TDatabase), fullPath);

         this.dbFactory = dbFactory;
      }

      /// <summary>
      /// Start the database and open it
      /// </summary>
      /// <typeparam name="T">Result type</typeparam>
      /// <param name="name">Name</param>
      /// <param name="dbFullPath">Filesystems full path to the database</param>
      /// <param name="queueSize">Queue size for database requests</param>
      /// <param name="dbFunc">Database function action to invoke after start.</param>
      /// <param name="deadline">Deadline</param>
      /// <returns>Result of database function action</returns>
      public T Start<T>(string name, string dbFullPath, int queueSize, Func<TDatabase, T> dbFunc, Deadline deadline)
      {
         // Early out if we are already started
         if (dbThread != null)
            return default(T);

         // The database object is created on the calling thread; only the dbFunc runs on the
         // worker.
         StartThread(name, dbFullPath, queueSize, deadline);
         return InvokeAndWait(dbFunc, deadline);
      }

      /// <summary>
      /// Start the database and open it
      /// </summary>
      /// <param name="name">Name</param>
      /// <param name="dbFullPath">Filesystems full path to the database</param>
      /// <param name="queueSize">Queue size for database requests</param>
      /// <param name="dbAction">Database action to invoke after start.</param>
      /// <param name="deadline">Deadline</param>
      public void Start(string name, string dbFullPath, int queueSize, Action<TDatabase> dbAction, Deadline deadline)
      {
         // Early out if we are already started
         if (dbThread != null)
            return;

         StartThread(name, dbFullPath, queueSize, deadline);
         InvokeAndWait(dbAction, deadline);
      }

      /// <summary>
      /// Stop database and wait for inflight requests to drain
      /// </summary>
      /// <param name="deadline">Deadline</param>
      public void Stop(Deadline deadline)
      {
         Stop(null, deadline);
      }

      /// <summary>
      /// Stop database and wait for inflight requests to drain
      /// </summary>
      /// <param name="action">Database action to invoke before database termination</param>
      /// <param name="deadline">Deadline</param>
      public void Stop(Action<TDatabase> action, Deadline deadline)
      {
         // Stop on a manager never started is a no-op, so it can be called repeatedly.
         if (dbThread == null)
            return;

         // The finally clears state even when disposal or the join times out, so a later Start
         // builds a fresh thread instead of reusing a broken one.
         try
         {
            InvokeAndWait(db =>
            {
               // Database may be null when StartThreadAsync's create step failed or has not run.
               if (db == null)
                  return;

               try
               {
                  action?.Invoke(db);
               }
               finally
               {
                  // Disposed on the worker thread, after the caller's final action, so it is the last
                  // queued operation.
                  db.Dispose();
               }
            }, deadline);
         }
         finally
         {
            try
            {
               // Closing the queue lets the worker finish the disposal above before the join, and any
               // error the worker closed the queue with is rethrown here.
               dbThread.Stop(deadline);
            }
            finally
            {
               dbThread = null;
               Database = null;
            }
         }
      }

      /// <summary>Is database thread started and worker thread running</summary>
      public bool IsStarted => dbThread != null;

      /// <summary>
      /// Start the new worker thread and open the database.
      /// </summary>
      /// <param name="name">Name</param>
      /// <param name="dbFullPath">Filesystems full path to the database</param>
      /// <param name="queueSize">Queue size for database requests</param>
      /// <param name="deadline">Deadline</param>
      private void StartThread(string name, string dbFullPath, int queueSize, Deadline deadline)
      {
         // End existing thread
         Stop(deadline);

         // Runs before the thread exists, so a factory exception leaves dbThread null and the
         // manager unstarted.
         Database = dbFactory(dbFullPath);

         // Create the worker thread
         dbThread = new PromiseInvokerThread(name, queueSize);
         dbThread.Start();
      }

      /// <summary>
      /// Start the new worker thread and open the database.
      /// </summary>
      /// <param name="name">Name</param>
      /// <param name="queueSize">Queue size for database requests</param>
      /// <param name="createDatabase">Function to create database in the worker thread</param>
      /// <param name="deadline">Deadline</param>
      /// <returns>Result if needed</returns>
      public PromiseInvokerThread.AsyncResult StartThreadAsync(string name, int queueSize, Func<TDatabase> createDatabase, Deadline deadline)
      {
         // End existing thread
         Stop(deadline);

         // Create the worker thread
         dbThread = new PromiseInvokerThread(name, queueSize);
         dbThread.Start();

         // Database is assigned on the worker thread; callers must Wait on the returned result
         // before using Database from another thread.
         return dbThread.InvokeAsync(
            new Promise((arg, caller) => Database = createDatabase()),
            deadline);
      }

      /// <summary>
      /// Start free-threading on the database.
      /// </summary>
      /// <param name="action">Database action to invoke</param>
      /// <param name="deadline">Deadline</param>
      public void InvokeLater(Action<TDatabase> action, Deadline deadline)
      {
         try
         {
            // Database is read now, on the caller, not when the action runs; a Stop in between
            // still passes the old instance.
            dbThread.InvokeLater(action, deadline, Database);
         }
         catch (Exception)
         {
            // Failures are traced then rethrown unchanged so the caller still sees the original
            // exception.
            Tracer.Fatal("Failed invoking on: " + Database.Path, this);
            throw;
         }
      }

      /// <summary>
      /// Start free-threading on the database.
      /// </summary>
      /// <param name="action">Database action to invoke</param>
      /// <param name="deadline">Deadline</param>
      public void InvokeAndWait(Action<TDatabase> action, Deadline deadline)
      {
         try
         {
            dbThread.InvokeAndWait(action, deadline, Database);
         }
         catch (Exception)
         {
            Tracer.Fatal("Failed invoking on: " + Database.Path, this);
            throw;
         }
      }

      /// <summary>
      /// Start waiting and use inline threading to invoke the database operation.
      /// </summary>
      /// <typeparam name="T">Type of result</typeparam>
      /// <param name="fn">Database operation</param>
      /// <param name="deadline">Deadline</param>
      /// <returns></returns>
      public T InvokeAndWait<T>(Func<TDatabase, T> fn, Deadline deadline)
      {
         try
         {
            return dbThread.InvokeAndWait(fn, deadline, Database);
         }
         catch (Exception)
         {
            Tracer.Fatal("Failed invoking on: " + Database.Path, this);
            throw;
         }
      }
   }
}
