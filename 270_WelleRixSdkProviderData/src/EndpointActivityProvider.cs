using WelleRix.Sdk.Contracts.Interfaces.Activity;
using WelleRix.Contracts.Dto.Activity.Endpoint;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace WelleRix.Sdk.Provider.Data
{
    /// <summary>
    ///     Data provider for the Agent Activity Monitor

    ///     Takes in the endpoint activity items, then compresses them into a Deflate-compressed
    ///     blob for sending to the API
    /// </summary>
    internal class EndpointActivityProvider : IActivityProvider<List<EndpointActivity>>
    {
        /// <summary>
        ///     Encoder for processing strings
        /// </summary>
        private readonly UTF8Encoding utf8Encoder;

        /// <summary>
        ///     Timestamp of the last time we did a check
        /// </summary>
        private DateTime lastAttemptedCheck;

        /// <summary>
        ///     Reference to the previous activity item (which we will use for comparison purposes)
        /// </summary>
        private List<EndpointActivity> previousActivity = null;

        internal EndpointActivityProvider()
        {
            utf8Encoder = new UTF8Encoding();
        }

        /// <summary>
        ///     Compares an old activity item with a current (new) activity, then tells us if we should send this new activity
        /// </summary>
        /// <param name="previousActivity"></param>
        /// <param name="currentActivity"></param>
        /// <returns></returns>
        private bool IsActivityEqual(EndpointActivity previousActivity, EndpointActivity currentActivity)
        {

            // If we're comparing progress for different jobs, always show it
            if (previousActivity.Job.Id != currentActivity.Job.Id)
            {
                // A different job always counts as a change, whatever the progress values.
                return false;
            }

            if (previousActivity.Status != currentActivity.Status)
            {
                return false;
            }

            if (previousActivity.Progress.CurrentOperationCode != currentActivity.Progress.CurrentOperationCode ||
                previousActivity.Progress.AllowAbort != currentActivity.Progress.AllowAbort ||
                previousActivity.Progress.AllowPause != currentActivity.Progress.AllowPause ||
                previousActivity.Progress.CurrentlyPaused != currentActivity.Progress.CurrentlyPaused ||
                previousActivity.Progress.ShowMarquee != currentActivity.Progress.ShowMarquee ||
                previousActivity.Progress.Current != currentActivity.Progress.Current)
            {
                return false;
            }

            // A total change alone is ignored; it only matters when both totals are positive and
            // the whole percentage rises. For example, 50/200 going to 50/100 moves from 25% to
            // 50% and is sent.
            if (previousActivity.Progress.Total != currentActivity.Progress.Total &&
                (previousActivity.Progress.Total > 0 && currentActivity.Progress.Total > 0))
            {
                int oldPercent = (int)(((double)previousActivity.Progress.Current / previousActivity.Progress.Total) * 100);
                int newPercent = (int)(((double)currentActivity.Progress.Current / currentActivity.Progress.Total) * 100);

                // Only an increase counts, so a drop in percentage from a larger total is not sent
                // by this check.
                if (newPercent - oldPercent > 0)
                {
                    return false;
                }
            }

            return true;
        }

        ///<inheritdoc />
        public bool CanSendActivity(List<EndpointActivity> activityItems)
        {
            // Null or empty input is never sent and leaves the stored previous list unchanged.
            if (activityItems == null || !activityItems.Any())
            {
                return false;
            }

            // The first non-empty list is always sent and becomes the baseline.
            if (previousActivity == null || !previousActivity.Any())
            {
                previousActivity = activityItems;
                return true;
            }

            // get the first activity that was added that we might want to send
            var newActivity = activityItems.Where(x => previousActivity.Any(y => x.Job.Id.Equals(y.Job.Id, StringComparison.OrdinalIgnoreCase)) == false);

            // get the first activity that we might no longer want to monitor that we could send
            var deadActivity = previousActivity.Where(x => activityItems.Any(y => x.Job.Id.Equals(y.Job.Id, StringComparison.OrdinalIgnoreCase)) == false);

            // need to send this info since something changed
            if (newActivity.Any() || deadActivity.Any())
            {
                previousActivity = activityItems;
                return true;
            }

            var sameActivity = activityItems.Where(x => previousActivity.Any(y => x.Job.Id.Equals(y.Job.Id, StringComparison.OrdinalIgnoreCase)));

            foreach (EndpointActivity newActivityContainer in sameActivity)
            {
                // SingleOrDefault throws if the previous list holds two jobs whose ids match
                // ignoring case.
                EndpointActivity oldActivity = previousActivity.SingleOrDefault(x => x.Job.Id.Equals(newActivityContainer.Job.Id, StringComparison.OrdinalIgnoreCase));

                if (oldActivity != null)
                {
                    if (!IsActivityEqual(oldActivity, newActivityContainer))
                    {
                        previousActivity = activityItems;
                        return true;
                    }
                }
            }

            // Even with no change, a heartbeat is sent at most once every 10 seconds; the first
            // unchanged call sends because the timestamp starts at DateTime.MinValue.
            if (lastAttemptedCheck.AddSeconds(10) < DateTime.UtcNow)
            {
                lastAttemptedCheck = DateTime.UtcNow;
                previousActivity = activityItems;
                return true;
            }

            return false;
        }

        ///<inheritdoc />
        public byte[] CompressActivity(List<EndpointActivity> activityItems)
        {
            // First serialize this to a string
            string json = JsonConvert.SerializeObject(activityItems);

            // Now compress the whole lot, and return this as a binary array
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Raw Deflate with no gzip header, so the receiver must inflate it as plain
                // Deflate despite the variable name.
                using (DeflateStream gzipStream = new DeflateStream(memoryStream, CompressionMode.Compress))
                {
                    using (StreamWriter sw = new StreamWriter(gzipStream, utf8Encoder))
                    {
                        sw.Write(json);
                    }
                }

                // ToArray is read only after the writer and compressor are disposed, because
                // disposing flushes the final compressed block; reading earlier would give
                // truncated data.
                return memoryStream.ToArray();
            }
        }
    }
}
