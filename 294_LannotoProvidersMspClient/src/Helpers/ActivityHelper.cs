/*
 * Decides whether a fresh list of job progress entries differs enough from the previously recorded
 * list to be worth sending. Each current entry is matched to a previous one by operation type,
 * sub-operation type, and case-insensitive cluster and VM ids. A missing match, missing progress,
 * a changed state field, or a rise in whole-number percentage counts as a change. Any exception
 * also reports a change, so uncertainty always leads to sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Controllers;

namespace Lannoto.Providers.MspClient.Helpers
{
    public static class ActivityHelper
    {
        public static bool ChangesDetected(List<ProgressContainer> currentProgressList, List<ProgressContainer> lastProgressList)
        {
            try
            {
                // A null or empty previous list means nothing to compare against, so the first
                // report is always treated as changed.
                if (lastProgressList == null || !lastProgressList.Any()) //Always send if empty. Defensive.
                {
                    return true;                    
                }

                foreach (var progress in currentProgressList)
                {
                    // FirstOrDefault takes the earliest match, so duplicate job keys in the
                    // previous list only ever compare against the first one; an entry with a null
                    // Job on either side never matches.
                    var lastProgress = lastProgressList.FirstOrDefault(x=>x.Job != null && progress.Job != null && x.Job.JobOperationType == progress.Job.JobOperationType && x.Job.JobSubOperationType == progress.Job.JobSubOperationType 
                                && string.Equals(x.Job.ClusterId,progress.Job.ClusterId,StringComparison.OrdinalIgnoreCase) && string.Equals(x.Job.VirtualMachineSystemId,progress.Job.VirtualMachineSystemId,StringComparison.OrdinalIgnoreCase));
                    // An unmatched entry, or either side lacking Progress, counts as a change and
                    // ends the scan immediately.
                    if (lastProgress?.Progress == null || progress.Progress == null)
                    {
                        return true;
                    }

                    //Broad check
                    if (progress.Progress.CurrentOperationCode !=  lastProgress.Progress.CurrentOperationCode
                        || progress.Progress.CurrentSubOperationCode != lastProgress.Progress.CurrentSubOperationCode
                        || progress.Progress.AllowAbort != lastProgress.Progress.AllowAbort
                        || progress.Progress.AllowPause != lastProgress.Progress.AllowPause
                        || progress.Progress.CurrentlyPaused != lastProgress.Progress.CurrentlyPaused
                        || progress.Progress.ShowMarquee != lastProgress.Progress.ShowMarquee
                        || progress.Progress.CurrentStep != lastProgress.Progress.CurrentStep
                        || progress.Progress.TotalSteps != lastProgress.Progress.TotalSteps
                        || progress.Progress.CurrentFilePath != lastProgress.Progress.CurrentFilePath
                        || progress.Progress.Total != lastProgress.Progress.Total) //Excludes Current since that gets checked below
                    {
                        return true;
                    }

                    //Percent Check
                    if (progress.Progress.Total > 0 && lastProgress.Progress.Total > 0)
                    {
                        // Total is already known to be equal on both sides here, and the cast
                        // truncates: 49 of 200 gives 24 and 50 of 200 gives 25, so only crossing a
                        // whole percent triggers a send, and a falling Current does not.
                        var percent = (int) (((double) progress.Progress.Current/(double) progress.Progress.Total)*100);
                        var lastPercent = (int)(((double)lastProgress.Progress.Current / (double)lastProgress.Progress.Total) * 100);

                        if (percent - lastPercent > 0)
                        {
                            return true;
                        }
                    }
                }
                // Reached only when every current entry matched and showed neither a state change
                // nor a percent rise. An empty current list with a non-empty previous list also
                // ends here.
                return false;
            }
            catch
            {
                return true;
            }
        }
    }
}
