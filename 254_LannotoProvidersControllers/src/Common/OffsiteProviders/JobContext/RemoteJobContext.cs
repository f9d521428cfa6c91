/*
 * Holds the state a job needs to work with a remote offsite server. The constructor stores the
 * job, backup location, session type and optional progress callback. It also derives session
 * details and control connection details from the location's credentials. JobDetails is built on
 * first read from the job's fields and then finished by the subclass's BuildJobDetails override.
 */
using System;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;

namespace Lannoto.Providers.Controllers.Common.OffsiteProviders.JobContext
{
    internal abstract class RemoteJobContext
    {
        public readonly Job Job;
        public readonly ServerBackupLocation ServerBackupLocation;
        public readonly SessionType SessionType;
        public readonly SetProgressObjectDelegate SetProgressObject;
        public readonly SessionDetails SessionDetails;
        public readonly ControlConnectionDetails ConnectionDetails;
        private JobDetails jobDetails;

        /// <summary>
        /// Defaults to 20 seconds; subclasses can change it through the protected setter.
        /// </summary>
        public TimeSpan KeepAliveInterval { get; protected set; } = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Defaults to 10 seconds and can likewise be reset by subclasses.
        /// </summary>
        public TimeSpan ProgressInterval { get; protected set; } = TimeSpan.FromSeconds(10);

        public JobDetails JobDetails
        {
            get
            {
                // Built on first access and cached, so later reads return the same instance
                // without calling the subclass again.
                if (this.jobDetails == null)
                {
                    this.jobDetails = this.BuildJobDetails();
                }
                return this.jobDetails;
            }
        }

        /// <summary>
        /// Receives details already filled from the job; whatever it returns is the object cached
        /// and exposed by JobDetails.
        /// </summary>
        protected abstract JobDetails BuildJobDetails(JobDetails jobDetails);

        public delegate void SetProgressObjectDelegate(BaseProgressObject updateProgressObject, bool supportsSteps = false);

        public RemoteJobContext(Job job, ServerBackupLocation serverBackupLocation, SessionType sessionType, SetProgressObjectDelegate setProgressObject)
        {
            this.Job = job;
            this.ServerBackupLocation = serverBackupLocation;
            this.SessionType = sessionType;
            this.SetProgressObject = setProgressObject;
            // Reads Credential from the location, so the location and its credential must be
            // non-null here.
            this.SessionDetails = new SessionDetails(this.SessionType, this.ServerBackupLocation.Credential.Username, this.ServerBackupLocation.Credential.Password, ServiceVersions.Current.Vmb);
            // The control connection targets the "api" base path over plain HTTP on the location's
            // control port, with an empty password hash.
            this.ConnectionDetails = new ControlConnectionDetails
            {
                ServerAddress = serverBackupLocation.ServerAddress,
                ServerPort = serverBackupLocation.ControlPort,
                UserName = serverBackupLocation.Credential.Username,
                Password = serverBackupLocation.Credential.Password,
                BaseUrl = "api",
                PasswordHash = "",
                UseHttps = false
            };
        }

        /// <summary>
        /// Used when no progress reporting is needed; SetProgressObject is left null.
        /// </summary>
        public RemoteJobContext(Job job, ServerBackupLocation serverBackupLocation, SessionType sessionType)
            : this(job, serverBackupLocation, sessionType, null)
        {
        }

        private JobDetails BuildJobDetails()
        {
            var jobDetails = new JobDetails
            {
                Id = Job.ID,
                JobType = Job.JobType,
                VmName = Job.VmName,
                Entity = Job.Entity,
                HostId = Job.HostId,
                HostType = Job.HostType,
                HostName = Job.HostName,
                HostLabel = Job.HostLabel,
                StoreAuthToken = Job.StoreAuthToken
            };

            // Control passes to the subclass override, and its result becomes the cached value.
            return BuildJobDetails(jobDetails);
        }
    }
}
