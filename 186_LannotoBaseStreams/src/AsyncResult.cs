using System;
using System.Threading;

namespace Lannoto.Base.Streams
{
  /// <summary>
  /// Result of a Begin call that already finished. AsyncState carries the outcome (for a read,
  /// the byte count); disposing closes the wait handle.
  /// </summary>
  public class AsyncResult : IAsyncResult, IDisposable
  {
    public AsyncResult(bool completedSynchronously, object state = null, bool isWrite = false)
    {
      CompletedSynchronously = completedSynchronously;
      AsyncState = state;
      IsWrite = isWrite;
    }

    public bool IsWrite { get; }

    public bool IsCompleted => true;

    public WaitHandle AsyncWaitHandle { get; set; }

    public object AsyncState { get; }

    public bool CompletedSynchronously { get; }

    public void Dispose()
    {
      AsyncWaitHandle?.Dispose();
    }
  }
}
