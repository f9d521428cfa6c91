using System;
using System.Diagnostics;
using System.Management;
using System.Threading;

namespace Lannoto.WindowsAgent.Providers.HyperOperations
{
    /// <summary>
    /// Finds virtual machines and their settings through the Hyper-V WMI provider and checks the
    /// result of its methods, waiting for the job a method starts.
    /// </summary>
    public static class WmiUtilities
    {
        private const uint ReturnCompleted = 0;
        private const uint ReturnJobStarted = 4096;

        private const ushort JobStateNew = 2;
        private const ushort JobStateStarting = 3;
        private const ushort JobStateRunning = 4;
        private const ushort JobStateSuspended = 5;
        private const ushort JobStateShuttingDown = 6;
        private const ushort JobStateCompleted = 7;

        /// <summary>
        /// True when the method completed, at once or through its job. Otherwise the error is
        /// traced when printErrors is set, and thrown as a ManagementException when throwIfFailed
        /// is set.
        /// </summary>
        public static bool ValidateOutput(ManagementBaseObject outputParameters, ManagementScope scope, bool throwIfFailed, bool printErrors)
        {
            uint returnValue = Convert.ToUInt32(outputParameters["ReturnValue"]);
            string error;

            if (returnValue == ReturnCompleted)
                return true;

            if (returnValue == ReturnJobStarted)
            {
                using (var job = new ManagementObject(scope, new ManagementPath((string)outputParameters["Job"]), null))
                {
                    job.Get();
                    while (IsJobRunning(Convert.ToUInt16(job["JobState"])))
                    {
                        Thread.Sleep(TimeSpan.FromMilliseconds(500));
                        job.Get();
                    }

                    if (Convert.ToUInt16(job["JobState"]) == JobStateCompleted)
                        return true;

                    error = string.Format("Job failed with state {0}, error code {1}: {2}", job["JobState"], job["ErrorCode"], job["ErrorDescription"]);
                }
            }
            else
            {
                error = string.Format("Method failed with return value {0}", returnValue);
            }

            if (printErrors)
                Trace.TraceError(error);

            if (throwIfFailed)
                throw new ManagementException(error);

            return false;
        }

        /// <summary>
        /// The Msvm_ComputerSystem whose Name (the VM's GUID) is the given one.
        /// </summary>
        public static ManagementObject GetVirtualMachine(string name, ManagementScope scope)
        {
            var query = new ObjectQuery(string.Format("SELECT * FROM Msvm_ComputerSystem WHERE Name = '{0}'", name.Replace("'", "\\'")));
            using (var searcher = new ManagementObjectSearcher(scope, query))
            using (var machines = searcher.Get())
            {
                foreach (ManagementObject machine in machines)
                    return machine;
            }

            throw new ManagementException(string.Format("No virtual machine named {0} was found.", name));
        }

        /// <summary>
        /// The realized Msvm_VirtualSystemSettingData of a virtual machine.
        /// </summary>
        public static ManagementObject GetVirtualMachineSettings(ManagementObject virtualMachine)
        {
            using (var settings = virtualMachine.GetRelated("Msvm_VirtualSystemSettingData", "Msvm_SettingsDefineState", null, null, null, null, false, null))
            {
                foreach (ManagementObject setting in settings)
                    return setting;
            }

            throw new ManagementException("The virtual machine has no settings.");
        }

        private static bool IsJobRunning(ushort jobState)
        {
            return jobState == JobStateNew || jobState == JobStateStarting || jobState == JobStateRunning
                || jobState == JobStateSuspended || jobState == JobStateShuttingDown;
        }
    }
}
