/*
 * Decides whether a list of activity containers is worth sending, and packs a list as
 * Deflate-compressed UTF-8 JSON. CanSendActivity compares each incoming list with the last list it
 * approved, matching jobs by Job.ID. For jobs present in both lists it uses IsActivityEqual to
 * compare them field by field. The approved list and the heartbeat timestamp are instance state,
 * so each result depends on the calls made earlier on the same instance. CompressActivity does not
 * use that state.
 */
using WelleRix.Contracts.Dto.Activity;
using WelleRix.Sdk.Contracts.Interfaces.Activity;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace WelleRix.Sdk.Provider.Data
{
    internal class ActivityProvider : IActivityProvider<List<ActivityContainer>>
    {
        /// <summary>
        /// Built with the parameterless UTF8Encoding constructor, so the writer in CompressActivity
        /// puts no byte order mark before the JSON.
        /// </summary>
        private readonly UTF8Encoding utf8Encoder;

        /// <summary>
        /// Starts at DateTime.MinValue, so the first call that reaches the ten-second check passes
        /// it. Only that heartbeat branch updates it; sends caused by changes do not.
        /// </summary>
        private DateTime lastAttemptedCheck;

        /// <summary>
        /// The last list for which CanSendActivity returned true. It holds the caller's list
        /// reference itself, not a copy.
        /// </summary>
        private List<ActivityContainer> previousActivityContainers;

        internal ActivityProvider()
        {
            utf8Encoder = new UTF8Encoding();
        }

        /// <summary>
        /// Returns true when two containers count as unchanged for sending. Job IDs are compared
        /// here with the case-sensitive string operator, while CanSendActivity matches IDs ignoring
        /// case. IDs that differ only in case are therefore reported as changed.
        /// </summary>
        private bool IsActivityEqual(ActivityContainer previousActivityContainer, ActivityContainer currentActivityContainer)
        {
            if (previousActivityContainer.Job.ID != currentActivityContainer.Job.ID)
            {
                return false;
            }
            if (previousActivityContainer.HideFromUi != currentActivityContainer.HideFromUi || previousActivityContainer.Status != currentActivityContainer.Status || previousActivityContainer.SnapShotTaken != currentActivityContainer.SnapShotTaken)
            {
                return false;
            }
            if (previousActivityContainer.Progress.CurrentOperationCode != currentActivityContainer.Progress.CurrentOperationCode || previousActivityContainer.Progress.CurrentSubOperationCode != currentActivityContainer.Progress.CurrentSubOperationCode || previousActivityContainer.Progress.AllowAbort != currentActivityContainer.Progress.AllowAbort || previousActivityContainer.Progress.AllowPause != currentActivityContainer.Progress.AllowPause || previousActivityContainer.Progress.CurrentlyPaused != currentActivityContainer.Progress.CurrentlyPaused || previousActivityContainer.Progress.ShowMarquee != currentActivityContainer.Progress.ShowMarquee || previousActivityContainer.Progress.CurrentStep != currentActivityContainer.Progress.CurrentStep || previousActivityContainer.Progress.TotalSteps != currentActivityContainer.Progress.TotalSteps || previousActivityContainer.Progress.CurrentFilePath != currentActivityContainer.Progress.CurrentFilePath || previousActivityContainer.Progress.Current != currentActivityContainer.Progress.Current || previousActivityContainer.Progress.FileTotal != currentActivityContainer.Progress.FileTotal || previousActivityContainer.Progress.FileCurrent != currentActivityContainer.Progress.FileCurrent || previousActivityContainer.Progress.Visible != currentActivityContainer.Progress.Visible)
            {
                return false;
            }
            // Current is already known to be equal here. When only Total differs and both totals
            // are positive, the pair stays equal unless the truncated whole percentage rose.
            // Example: Current 50 with Total 200 gives 25, and with Total 100 gives 50; 50 - 25 >
            // 0, so the result is false. A zero or negative total on either side falls through to
            // true.
            if (!(previousActivityContainer.Progress.Total == currentActivityContainer.Progress.Total))
            {
                if (previousActivityContainer.Progress.Total > 0 && currentActivityContainer.Progress.Total > 0L)
                {
                    int previousPercentage = (int)((double)previousActivityContainer.Progress.Current / (double)previousActivityContainer.Progress.Total * 100.0);
                    return (int)((double)currentActivityContainer.Progress.Current / (double)currentActivityContainer.Progress.Total * 100.0) - previousPercentage <= 0;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns false for null or empty input and leaves stored state untouched. Each true
        /// result replaces previousActivityContainers with activityItems, so the next call compares
        /// against the list last approved.
        /// </summary>
        public bool CanSendActivity(List<ActivityContainer> activityItems)
        {
            if (activityItems == null || !activityItems.Any())
            {
                return false;
            }
            if (previousActivityContainers == null || !previousActivityContainers.Any())
            {
                previousActivityContainers = activityItems;
                return true;
            }
            // Jobs are matched by ID ignoring case. Any job that appears or disappears is enough
            // to send.
            IEnumerable<ActivityContainer> addedActivityContainers = from x in activityItems
                                                        where !previousActivityContainers.Any((ActivityContainer y) => x.Job.ID.Equals(y.Job.ID, StringComparison.OrdinalIgnoreCase))
                                                        select x;
            IEnumerable<ActivityContainer> removedActivityContainers = from x in previousActivityContainers
                                                         where !activityItems.Any((ActivityContainer y) => x.Job.ID.Equals(y.Job.ID, StringComparison.OrdinalIgnoreCase))
                                                         select x;
            if (addedActivityContainers.Any() || removedActivityContainers.Any())
            {
                previousActivityContainers = activityItems;
                return true;
            }
            foreach (ActivityContainer item in from x in activityItems
                                               where previousActivityContainers.Any((ActivityContainer y) => x.Job.ID.Equals(y.Job.ID, StringComparison.OrdinalIgnoreCase))
                                               select x)
            {
                // SingleOrDefault throws InvalidOperationException if the stored list holds two
                // jobs whose IDs match ignoring case.
                ActivityContainer activityContainer = previousActivityContainers.SingleOrDefault((ActivityContainer x) => x.Job.ID.Equals(item.Job.ID, StringComparison.OrdinalIgnoreCase));
                if (activityContainer != null && !IsActivityEqual(activityContainer, item))
                {
                    previousActivityContainers = activityItems;
                    return true;
                }
            }
            // When no change is found, a send is still allowed once more than ten seconds have
            // passed since the last heartbeat send.
            if (lastAttemptedCheck.AddSeconds(10.0) < DateTime.UtcNow)
            {
                lastAttemptedCheck = DateTime.UtcNow;
                previousActivityContainers = activityItems;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Serializes the whole list with Json.NET and writes it as UTF-8 through a raw Deflate
        /// stream, with no zlib or gzip header. Returns the compressed bytes.
        /// </summary>
        public byte[] CompressActivity(List<ActivityContainer> activityItems)
        {
            string value = Newtonsoft.Json.JsonConvert.SerializeObject(activityItems);
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (DeflateStream deflateStream = new DeflateStream(memoryStream, CompressionMode.Compress))
                {
                    using (StreamWriter streamWriter = new StreamWriter(deflateStream, utf8Encoder))
                    {
                        streamWriter.Write(value);
                    }
                }
                // Read only after the Deflate stream is disposed, because disposing flushes the
                // final compressed block into memoryStream. ToArray still works on the closed
                // MemoryStream.
                return memoryStream.ToArray();
            }
        }
    }
}
