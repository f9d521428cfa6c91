namespace Lannoto.Providers.FileLevelRestore.AsyncOperations
{
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using Lannoto.Contracts.Data.FileLevelRestore;
  using Lannoto.Contracts.Data.Messages;
  using Lannoto.Contracts.Interfaces.Logging;

  /// <summary>
  /// Base operation.
  /// </summary>
  public abstract class Operation : IDisposable
  {
    /// <summary>
    /// Used for locking access.
    /// </summary>
    protected object StatusLock = new object();

    /// <summary>
    /// Defines if the operation is ongoing. Useful if you want to pass between a few calls.
    /// </summary>
    private bool complete;

    /// <summary>
    /// Current progress best estimate.
    /// </summary>
    protected long CurrentProgress = -1;

    /// <summary>
    /// Maximum progress best estimate.
    /// </summary>
    protected long MaxProgress = -1;

    /// <summary>
    /// Should we skip ongoing operation (such as file copy)?
    /// </summary>
    protected bool Skip;

    /// <summary>
    /// Should we abort the extraction?
    /// </summary>
    protected bool Aborted;

    /// <summary>
    /// Results from the operations.
    /// </summary>
    protected LinkedList<string> Results = new LinkedList<string>();

    /// <summary>
    /// Set by Progress once the operation is complete and every result has been handed out.
    /// </summary>
    protected bool EndOfResult;

    /// <summary>
    /// Error message if there was any.
    /// </summary>
    protected ErrorMessage errorMessage;

    /// <summary>
    /// The filesystem handled by this operation.
    /// </summary>
    protected FileLevelRestoreFileSystem FileSystem;

    /// <summary>
    /// Logger used to trace back any errors.
    /// </summary>
    protected ILogProvider Logger;

    /// <summary>
    /// Implementations need to populate Results progress, MaxProgress, CurrentProgress and errorMessage (also call Log() in this method when something is worth tracing back).
    /// </summary>
    public abstract void Run();

    /// <summary>
    /// Initializes a new instance of the Operation class.
    /// </summary>
    /// <param name="logger">Logger to trace back any error.</param>
    /// <param name="fileSystem">Source filesystem.</param>
    protected Operation(ILogProvider logger, FileLevelRestoreFileSystem fileSystem)
    {
      // Logger is never null after construction, so Log's null check never fires for instances
      // made here.
      this.Logger = logger ?? new BlankLogProvider();
      this.FileSystem = fileSystem;
    }

    /// <summary>
    /// Abort and clean up any used resources.
    /// </summary>
    public virtual void Dispose()
    {
      bool abort;
      lock (this.StatusLock)
      {
        // Only an unfinished operation is aborted; disposing a completed one does nothing.
        abort = !this.complete;
      }

      if (abort)
      {
        this.Abort();
      }
    }

    /// <summary>
    /// Abort operation.
    /// </summary>
    public void Abort()
    {
      lock (this.StatusLock)
      {
        this.Aborted = true;
      }

      // Blocks until the worker sets IsComplete; an operation whose Run was never started never
      // completes, so Abort would wait forever.
      while (true)
      {
        bool spin;
        lock (this.StatusLock)
        {
          if (this.complete)
          {
            spin = false;
          }
          else
          {
            spin = true;
          }
        }

        if (!spin)
        {
          break;
        }

        System.Threading.Thread.Sleep(10);
      }
    }

    /// <summary>
    /// Gets a value indicating whether the operation is now complete.
    /// </summary>
    public bool IsComplete
    {
      get
      {
        lock (this.StatusLock)
        {
          return this.complete;
        }
      }

      protected set
      {
        // The setter takes no lock; callers are expected to hold StatusLock, as the worker code
        // does.
        this.complete = value;
      }
    }

    /// <summary>
    /// Gets the operation error message if there is any.
    /// </summary>
    public ErrorMessage ErrorMessage
    {
      get
      {
        lock (this.StatusLock)
        {
          return this.errorMessage;
        }
      }

      protected set
      {
        // The setter takes no lock; callers are expected to hold StatusLock where it matters.
        this.errorMessage = value;
      }
    }

    /// <summary>
    /// Skip ongoing operation (such as a file copy).
    /// </summary>
    public void SkipThis()
    {
      lock (this.StatusLock)
      {
        this.Skip = true;
      }
    }

    /// <summary>
    /// Get the current operation progress.
    /// </summary>
    /// <returns>Task progress result data set.</returns>
    public FileLevelRestoreResult Progress()
    {
      try
      {
        lock (this.StatusLock)
        {
          // At most 50 results are handed out per call and removed from the queue, so each result
          // is returned exactly once across polls.
          int resultsToReturn = 50;
          if (this.Results.Count < resultsToReturn)
          {
            resultsToReturn = this.Results.Count;
          }

          string[] resultsArray = new string[resultsToReturn];
          for (int i = 0; i < resultsToReturn; i++)
          {
            resultsArray[i] = this.Results.First.Value;
            this.Results.RemoveFirst();
          }

          // EndOfResult becomes true only when complete and drained, so a poller must keep calling
          // until it sees it.
          if (this.complete && this.Results.Count == 0)
          {
            this.EndOfResult = true;
          }

          return new FileLevelRestoreResult { Completed = this.complete, CurrentProgress = this.CurrentProgress, ErrorMessage = this.ErrorMessage, MaxProgress = this.MaxProgress, Result = resultsArray, EndOfResult = this.EndOfResult };
        }
      }
      catch (Exception ex)
      {
        this.Log("An exception occured while retrieving progress", MethodBase.GetCurrentMethod().Name, ex);
        this.IsComplete = true;
        this.ErrorMessage = new ErrorMessage();
        this.ErrorMessage.BuildFromException(DateTime.Now, ex);
        return new FileLevelRestoreResult { Completed = this.complete, CurrentProgress = this.CurrentProgress, ErrorMessage = this.ErrorMessage, MaxProgress = this.MaxProgress, Result = null, EndOfResult = this.EndOfResult };
      }
    }

    /// <summary>
    /// Logs into the logger if it exists.
    /// </summary>
    /// <param name="text">The text to log.</param>
    /// <param name="methodName">Method name where the log occurs.</param>
    /// <param name="ex">Exception to log.</param>
    protected void Log(string text, string methodName, Exception ex = null)
    {
      if (this.Logger == null)
      {
        return;
      }

      if (ex == null)
      {
        this.Logger.Trace(methodName, text);
      }
      else
      {
        this.Logger.Trace(methodName, text, ex);
      }

      // Also echoes to the console when the process runs interactively.
      if (Environment.UserInteractive)
      {
        Console.WriteLine(text);
      }
    }
  }
}
