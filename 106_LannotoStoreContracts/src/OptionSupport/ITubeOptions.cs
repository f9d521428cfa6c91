/*
 * Tube options: wait times for joining tasks and for fetch-and-put, plus backup buffer
 * parallelism.
 */
using System;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Contracts.OptionSupport
{
    public interface ITubeOptions : IOptions
    {
        TimeSpan JoinTasksWaitTime { get; }
        TimeSpan FetchAndPutWaitTime { get; }
        int BackupBufferDegreeOfParallelism { get; }
    }
}
