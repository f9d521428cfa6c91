/*
 * Wraps a vSphere task and turns its asynchronous progress into blocking calls. Wait and
 * WaitAndGetResult poll a few "info.*" properties in a single GetProperties call every 500 ms
 * until the state is success or error. Progress callbacks fire on each change, and any exception
 * they throw is swallowed. An error state becomes an Exception whose message carries a fixed code
 * prefix followed by the server's localized fault text. Cancel only sends the cancel request and
 * does not wait.
 */
using System;
using Vim25Api;

namespace Lannoto.Providers.Vmware.vSphere
{
  public class Task : ExtensibleManagedObject
  {
    public Task(ManagedObjectReference mor, VmwareSession session)
      : base(mor, session)
    {
      if (mor.type != "Task")
      {
        throw new InvalidCastException("Task");
      }
    }

    /// <summary>
    /// Not cached, so each read fetches the whole info object again.
    /// </summary>
    public TaskInfo info
    {
      get
      {
        TaskInfo info = GetProperty<TaskInfo>("info");
        if (info == null)
        {
          throw new Exception("could not find task info");
        }
        return info;
      }
    }

    public void Cancel()
    {
      session.Invoke(s =>
      {
        s.CancelTask(mor);
      });
    }

    public void Wait()
    {
      Wait(null);
    }

    /// <summary>
    /// The only exits from the loop are a return on success or a throw on error, and there is no
    /// timeout or limit on the number of polls.
    /// </summary>
    public void Wait(Action<Int32> progress)
    {
      // Holds the last value sent to the callback, so repeated identical progress values do not
      // trigger it again.
      Int32 startingProgress = 0;
      try
      {
        /* Always progress 0 */
        if (progress != null) progress(0);
      }
      catch { }

      while (true)
      {
        // Fetches all three properties in one request so that the state, error and progress come
        // from the same read.
        var props = GetProperties(new[] { "info.state", "info.error", "info.progress" });

        // A missing state is treated as queued, so the loop keeps polling.
        switch ((TaskInfoState)(props["info.state"] ?? TaskInfoState.queued))
        {
          case TaskInfoState.queued:
          case TaskInfoState.running:
            {
              // Missing progress counts as 0. For example, polled values 0, 25, 25 and 60 produce
              // callbacks of 0 (the initial call), 25 and 60, and then 100 on success.
              var progressValue = (int)(props["info.progress"] ?? 0);
              int currentProgressValue = progressValue;

              if (progressValue != startingProgress)
              {
                try
                {
                  startingProgress = currentProgressValue;
                  if (progress != null) progress(currentProgressValue);
                }
                catch { }
              }

              System.Threading.Thread.Sleep(500);
              break;
            }
          case TaskInfoState.success:
            {
              try
              {
                if (progress != null) progress(100);
              }
              catch { }
              return;
            }
          case TaskInfoState.error:
            {
              // The message is the code, then the "|^|" separator, then the fault's
              // localizedMessage, or fixed text when no fault object was returned.
              throw new Exception("ALTERR_VMWARETASKHELPER_003|^|" + (props["info.error"] != null ? ((LocalizedMethodFault)props["info.error"]).localizedMessage : "No errors from vSphere"));
            }
        }
      }
    }

    public T WaitAndGetResult<T>()
    {
      return WaitAndGetResult<T>(null);
    }

    /// <summary>
    /// Follows the same polling loop as Wait, but also reads info.result and uses a different error
    /// code prefix.
    /// </summary>
    public T WaitAndGetResult<T>(Action<Int32> progress)
    {
      Int32 startingProgress = 0;
      try
      {
        /* Always progress 0 */
        if (progress != null) progress(0);
      }
      catch { }

      while (true)
      {
        var props = GetProperties(new[] { "info.state", "info.result", "info.error", "info.progress" });

        switch ((TaskInfoState)(props["info.state"] ?? TaskInfoState.queued))
        {
          case TaskInfoState.queued:
          case TaskInfoState.running:
            {
              var progressValue = (int)(props["info.progress"] ?? 0);
              var currentProgressValue = progressValue;
              if (progressValue != startingProgress)
              {
                try
                {
                  startingProgress = currentProgressValue;
                  if (progress != null) progress(currentProgressValue);
                }
                catch { }
              }

              System.Threading.Thread.Sleep(500);
              break;
            }
          case TaskInfoState.success:
            {
              try
              {
                if (progress != null) progress(100);
              }
              catch { }
              // A task that succeeds with no result gives default(T), which is null for reference
              // types.
              if (props["info.result"] == null) return default(T);
              // A direct cast, so a T that does not match the result's runtime type throws
              // InvalidCastException.
              return (T)props["info.result"];
            }
          case TaskInfoState.error:
            {
              throw new Exception("ALTERR_VMWARETASKHELPER_001|^|" + (props["info.error"] != null ? ((LocalizedMethodFault)props["info.error"]).localizedMessage : "No errors from vSphere"));
            }
        }
      }
    }
  }
}
