/*
 * Tests ActivityHelper.ChangesDetected, which takes the newest progress list first and the one
 * last pushed second. Each list holds one backup job's container, built by Progress from a current
 * and total count and a cluster id. The cases show that a push is due when the whole percent
 * rises, or when the job is not in the previous list, and not for a smaller rise or a fall.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Providers.MspClient.Helpers;
using BaseProgressObject = Lannoto.Vmb.SharedContracts.Data.Controllers.BaseProgressObject;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Xunit;

namespace MspClient.Tests
{
    /// <summary>
    /// The rule that decides when the signaler pushes a job's progress to the portal again.
    /// </summary>
    public class ActivityPushTests
    {
        /// <summary>
        /// One container for machine "vm1" on clusterId; only the counts and the cluster id vary
        /// between cases.
        /// </summary>
        private static List<ProgressContainer> Progress(long current, long total, string clusterId = "c1") => new List<ProgressContainer>
        {
            new ProgressContainer
            {
                Job = new SlimJob { ClusterId = clusterId, VirtualMachineSystemId = "vm1", JobOperationType = JobOperationType.Backup },
                Progress = new BaseProgressObject { Current = current, Total = total, CurrentOperationCode = "COPY" }
            }
        };

        [Fact]
        public void ProgressIsPushedOnlyWhenTheWholePercentRisesOrTheJobIsNew()
        {
            // 49.5% against 49.0%: both give whole percent 49, so nothing is pushed.
            Assert.False(ActivityHelper.ChangesDetected(Progress(495, 1000), Progress(490, 1000)));
            // 50% against 49.9%: the whole percent rises from 49 to 50, so a push is due.
            Assert.True(ActivityHelper.ChangesDetected(Progress(500, 1000), Progress(499, 1000)));
            // A fall from 60% to 40% is not a change that pushes.
            Assert.False(ActivityHelper.ChangesDetected(Progress(400, 1000), Progress(600, 1000)));
            // Same counts but cluster "C1-other" against "c1": the job counts as new, so a push is
            // due.
            Assert.True(ActivityHelper.ChangesDetected(Progress(495, 1000, "C1-other"), Progress(495, 1000)));
            // An empty previous list makes every current job new.
            Assert.True(ActivityHelper.ChangesDetected(Progress(495, 1000), new List<ProgressContainer>()));
        }
    }
}
