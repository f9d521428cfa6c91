namespace Lannoto.Providers.HyperCbt.Helpers
{
  using System;
  using System.Text;
  using System.Timers;
  using Lannoto.Base.IO;
  using Microsoft.Win32.SafeHandles;
  using System.IO;
  using Lannoto.Contracts.Interfaces.Logging;

  /// <summary>
  /// CBT verification tool: Timer that send 'heartbeats' to a special log file
  /// </summary>
  public static class CbtHeartBeatTimer
  {
    #region Fields

    /// <summary>
    /// File name for heartbeat file
    /// </summary>
    public const string LogFile = "cbthb.log";

    /// <summary>
    /// Prefix written before the heartbeat time stamp
    /// </summary>
    private const string SignalText = "@:";
    
    /// <summary>
    /// The timer interval is one minute; the clock-change check in OnTimedEvent allows two minutes
    /// between ticks before flagging a jump.
    /// </summary>
    private static System.TimeSpan frequency = new TimeSpan(days: 0, hours: 0, minutes: 1, seconds: 0);
    private static Timer timer = null;
    private static readonly object HbLock = new object();
    private static DateTime lastDateTime;
    /// <summary>
    /// Never read or written by the code shown.
    /// </summary>
    private static int heartBeatsToVerify;

    /// <summary>
    /// Gets a value indicating whether heart beats not detected.
    /// </summary>
    public static bool HeartBeatsNotDetected { get; private set; }

    /// <summary>
    /// Gets a value indicating whether system time changed.
    /// </summary>
    public static bool SystemTimeChanged { get; private set; }

    /// <summary>
    /// Gets or sets a value indicating whether pending heart beats.
    /// </summary>
    public static bool PendingHeartBeats { get; set; }

    #endregion

    /// <summary>
    /// Deletes any leftover heartbeat file so a stale time stamp from an earlier run cannot be
    /// mistaken for a fresh heartbeat.
    /// </summary>
    private static string GetLogFileToMonitor(string rootPath)
    {
      // Use a special file for logging
      string file = Paths.Combine(rootPath, LogFile);
      // Check that the file does not exist
      if (FileOp.Exists(file))
      {
        FileOp.SafeDelete(file);
      }
      return file;
    }

    #region Timers

    /// <summary>
    /// Starts the monitoring of the heartbeat
    /// </summary>
    /// <param name="rootPath">Root path of VM</param>
    /// <param name="log">Log target</param>
    /// <returns>The path of the log file to monitor (heart beat file)</returns>
    public static string Start(string rootPath, ILogProvider log)
    {
      // Reset variables
      PendingHeartBeats = false;
      HeartBeatsNotDetected = false;
      SystemTimeChanged = false;

      // Get the path to keep monitoring in the timer
      string fileToMonitor = GetLogFileToMonitor(rootPath);

      log.Trace("CbtHeartbeat Start", "File: " + fileToMonitor);

      // Create the timer
      log.Trace("CbtHeartbeat Start", "Frequency: " + frequency + ", File: " + fileToMonitor);
      // Each call creates a new timer and overwrites the field; a timer from an earlier Start is
      // not disposed here, so Stop only disables the latest one.
      timer = new Timer(frequency.TotalMilliseconds);
      timer.Elapsed += (sender, e) => OnTimedEvent(fileToMonitor, log);
      // Baseline for the clock-change check; must be set before the timer is enabled so the first
      // tick compares against the start time.
      lastDateTime = DateTime.Now;
      
      // Set it enabled
      timer.Enabled = true;

      // Output
      return fileToMonitor;
    }
    #endregion

    #region Stop

    /// <summary>
    /// Stop the Heart beat timer
    /// </summary>
    /// <param name="log">Log provider</param>
    public static void Stop(ILogProvider log)
    {
      log.Trace("CbtHeartbeat Stop", "Stopping...");
      // Throws if Start was never called, because the timer field is still null.
      timer.Enabled = false;
      log.Trace("CbtHeartbeat Stop", "Stopped");
    }
    #endregion

    #region Timed event
    
    /// <summary>
    /// Function called when the timer fires
    /// </summary>
    /// <param name="heartbeatFile">File to send data to</param>
    /// <param name="log">Log provider</param>
    private static void OnTimedEvent(string heartbeatFile, ILogProvider log)
    {
      // Runs on a thread-pool thread; the flags are written without taking HbLock.
      DateTime current = DateTime.Now;
      // PendingHeartBeats is set true on every write and is expected to be cleared by the reader
      // of the file; if it is still true one interval later, the previous heartbeat went unseen.
      if (PendingHeartBeats)
      {
        log.Trace("CbtHeartBeatTimer.OnTimedEvent", "WARNING: PendingHeartBeats detected: Setting FAULTED STATE to TRUE");
        HeartBeatsNotDetected = true;
      }

      // Instance of the file handle that we use for writing the heartbeat
      SafeFileHandle fs = null;

      try
      {
        // Duration() makes the check symmetric, so a clock moved back counts too. Example: with a
        // one minute interval, a tick arriving 3 minutes or -1 minute after the last one flags a
        // time change.
        if ((current - lastDateTime).Duration()
              > new TimeSpan(0, 0, 2, 0))
        {
          SystemTimeChanged = true;
        }

        // Prepare encoded data to send
        byte[] b = (new UTF8Encoding(true)).GetBytes(SignalText + current.ToString("dd/MM/yyyy,HH:mm:ss"));

        // Create the file with ReadWrite access to all so that the CBT provider can read it
        fs = FileOp.Open(heartbeatFile, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite, FileOp.FileAttrib.Normal | FileOp.FileAttrib.AllowDelete);
        if (fs == null)
        {
          throw new NullReferenceException("Heartbeat safefilehandle is null");
        }
        log.Trace("CbtHeartBeatTimer.OnTimedEvent", "Setting PendingHeartbeats to TRUE, sending heartbeat...");
        // Set before the write so a reader clearing the flag after seeing the new data cannot be
        // overtaken by this assignment.
        PendingHeartBeats = true;
        FileOp.SafeWrite(fs, b, (uint)b.Length);
        // Truncates after writing so shorter content never leaves trailing bytes from the previous
        // stamp.
        FileOp.SetEndOfFile(fs);

        // Only advanced on success, so after a failed write the next tick measures from the last
        // good heartbeat.
        lastDateTime = current;
      }
      catch (Exception e)
      {
        // Exceptions are logged and swallowed because an unhandled exception in a timer callback
        // must not stop the service.
        log.Trace("CbtHeartBeatTimer.OnTimedEvent", "Exception", e);
      }
      finally
      {
        if (fs != null)
        {
          FileOp.Close(fs);
        }
      }
    }
    #endregion

    #region Reset

    /// <summary>
    /// Resets system time change flag
    /// </summary>
    public static void ResetSystemTimeChangeFlag()
    {
      SystemTimeChanged = false;
    }
    #endregion
  }
}
