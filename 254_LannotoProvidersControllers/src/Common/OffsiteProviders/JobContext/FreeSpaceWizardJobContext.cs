/*
 * Configures a remote job context for a target free-space wizard session, and passes the wizard's
 * secondary-target parameters to the server by attaching them to the job details in
 * BuildJobDetails.
 */
using System;
using Lannoto.Obs.SharedContracts.Data.SecondaryTargetParameters;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Providers.Controllers.Common.OffsiteProviders.JobContext
{
    internal class FreeSpaceWizardJobContext : RemoteJobContext
    {
        private readonly SecondaryTargetFreeSpaceWizardParameters secondaryTargetParameters;

        public FreeSpaceWizardJobContext(Job job, ServerBackupLocation serverBackupLocation, SecondaryTargetFreeSpaceWizardParameters secondaryTargetParameters, SetProgressObjectDelegate setProgressObject)
            : base(job, serverBackupLocation, SessionType.TargetFreeSpaceWizard, setProgressObject)
        {
            this.secondaryTargetParameters = secondaryTargetParameters;
            // RemoteJobRunner uses these as the keep-alive timer's delay and period and as the
            // pause between progress polls.
            KeepAliveInterval = TimeSpan.FromSeconds(10);
            ProgressInterval = TimeSpan.FromSeconds(1);
        }

        protected override JobDetails BuildJobDetails(JobDetails jobDetails)
        {
            jobDetails.SecondaryTargetParameters = secondaryTargetParameters;
            return jobDetails;
        }
    }
}
