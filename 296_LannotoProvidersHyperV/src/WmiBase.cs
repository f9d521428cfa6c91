using System;
using System.Management;
using System.Threading;

namespace Lannoto.Providers.HyperV
{
    /// <summary>
    /// Helpers shared by the Hyper-V WMI calls: finding a service object and waiting for the job
    /// that an asynchronous method starts.
    /// </summary>
    public static class WmiBase
    {
        private const uint ReturnCompleted = 0;
        private const uint ReturnJobStarted = 4096;

        // Msvm_ConcreteJob.JobState values
        private const ushort JobStateStarting = 3;
        private const ushort JobStateRunning = 4;
        private const ushort JobStateCompleted = 7;

        /// <summary>
        /// The single instance of the service class (for example
        /// Msvm_VirtualSystemManagementService) in the scope, or null when there is none.
        /// </summary>
        public static ManagementObject GetServiceObject(ManagementScope scope, string serviceName)
        {
            scope.Connect();
            using (var serviceClass = new ManagementClass(scope, new ManagementPath(serviceName), null))
            {
                ManagementObject serviceObject = null;
                foreach (ManagementObject service in serviceClass.GetInstances())
                {
                    serviceObject = service;
                }

                return serviceObject;
            }
        }

        /// <summary>
        /// Waits for the job named in outParams["Job"] to finish. Returns 0 when it completed, else
        /// the job's error code (or its final state when it reports no error code).
        /// </summary>
        public static int WaitForJobCompletion(ManagementBaseObject outParams, ManagementScope scope)
        {
            using (var job = new ManagementObject(scope, new ManagementPath((string)outParams["Job"]), null))
            {
                job.Get();
                while ((ushort)job["JobState"] == JobStateStarting || (ushort)job["JobState"] == JobStateRunning)
                {
                    Thread.Sleep(1000);
                    job.Get();
                }

                ushort jobState = (ushort)job["JobState"];
                if (jobState == JobStateCompleted)
                {
                    return 0;
                }

                int errorCode = Convert.ToInt32(job["ErrorCode"] ?? 0);
                return errorCode != 0 ? errorCode : jobState;
            }
        }

        /// <summary>
        /// True when the method completed, directly or through a job that completed; otherwise
        /// throws with the return value or job error code.
        /// </summary>
        public static bool ValidateOutput(ManagementBaseObject outParams, ManagementScope scope)
        {
            uint returnValue = (uint)outParams["ReturnValue"];
            if (returnValue == ReturnJobStarted)
            {
                int jobResult = WaitForJobCompletion(outParams, scope);
                if (jobResult != 0)
                {
                    throw new ManagementException("WMI job failed with error code " + jobResult);
                }

                return true;
            }

            if (returnValue != ReturnCompleted)
            {
                throw new ManagementException("WMI method failed with return value " + returnValue);
            }

            return true;
        }
    }
}
