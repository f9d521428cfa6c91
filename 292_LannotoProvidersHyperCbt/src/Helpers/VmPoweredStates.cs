/*
 * Tracks, per VM id in an in-memory dictionary, the last power-on time the caller reported and the
 * moment that power-on was first seen, so repeated queries return a stable time until the power-on
 * value changes. GetLastStateChangeForVm inserts an entry on first sight, returns the stored time
 * when the power-on time matches, and otherwise resets both values. RemoveVmFromTable drops an
 * entry so the next query starts fresh. Each step is traced through the injected log provider, and
 * exceptions are logged and rethrown.
 */
#region

using System;
using System.Collections.Generic;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Logging;

#endregion

namespace Lannoto.Providers.HyperCbt.Helpers
{
    /// <summary>
    /// Per-VM entry: the power-on time last supplied by the caller and the local time at which that
    /// power-on value was first recorded.
    /// </summary>
    internal class VmDateTimes
    {
        public DateTime LastPoweredOnDateTime { get; set; }
        public DateTime InitialBackupDateTime { get; set; }
    }

    /// <summary>
    ///     This class handles whether or not the VM has been powered on since the
    ///     last time we checked. If it has, we return a new backup time, otherwise
    ///     we return the original backup time that we last used
    /// </summary>
    internal class VmPoweredStates
    {
        private readonly ILogProvider logProvider;

        /// <summary>
        /// Keyed by VM id with the default case-sensitive string comparer, so ids differing only in
        /// case are separate entries; the data lives only as long as this instance.
        /// </summary>
        private readonly Dictionary<string, VmDateTimes> vmTable = new Dictionary<string, VmDateTimes>();

        /// <summary>
        ///     Explicit caller must provide an instance of ILogProvider
        /// </summary>
        public VmPoweredStates(ILogProvider logProvider)
        {
            if (logProvider == null)
            {
                throw new ArgumentNullException("logProvider");
            }
            this.logProvider = logProvider;
        }

        public void RemoveVmFromTable(string vmId)
        {
            // Empty ids are rejected too, and both cases raise ArgumentNullException.
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentNullException("vmId");
            }

            string methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(methodName, "vmId: " + vmId);

                // Removing an absent id is not an error; it is only logged.
                if (vmTable.ContainsKey(vmId))
                {
                    Log(methodName, "Removing vm entry from table");
                    vmTable.Remove(vmId);
                }
                else
                {
                    Log(methodName, "vm entry not found in table, nothing to remove");
                }
            }
            catch (Exception ex)
            {
                Log(methodName, "Exception during RemoveVmFromTable", ex);
                // A bare throw rethrows the original exception with its stack trace after logging
                // it.
                throw;
            }
        }

        /// <summary>
        ///     Handles the dates in vmTable, if needed, and returns the most recent
        ///     backup time for this vm
        /// </summary>
        public DateTime GetLastStateChangeForVm(string vmId, DateTime lastPoweredOnFromConfig)
        {
            if (string.IsNullOrEmpty(vmId))
            {
                throw new ArgumentNullException("vmId");
            }

            string methodName = MethodBase.GetCurrentMethod().Name;
            // The logged backupDateTime is the current time, not a value passed in.
            Log(methodName, "vmId: " + vmId + ", backupDateTime: " + DateTime.Now);

            DateTime lastStateChange;

            try
            {
                if (vmTable.ContainsKey(vmId))
                {
                    Log(methodName, "vm exists in table, comparing powered on times");
                    DateTime lastPoweredOnInTable = vmTable[vmId].LastPoweredOnDateTime;

                    Log(methodName,
                        "LastPoweredOnFromConfig: " + lastPoweredOnFromConfig.ToString("yyyy/MM/dd HH:mm:ss"));
                    Log(methodName, "LastPoweredOnFromTable: " + lastPoweredOnInTable.ToString("yyyy/MM/dd HH:mm:ss"));

                    // DateTime.Compare checks ticks only, so the match must be exact. Example: a
                    // first call at 10:00 with power-on P stores P and returns 10:00; a call at
                    // 11:00 still passing P returns 10:00; a call at 12:00 passing a different P2
                    // resets the entry and returns 12:00.
                    if (DateTime.Compare(lastPoweredOnFromConfig, lastPoweredOnInTable) == 0)
                    {
                        //same date/time, return what's in the table
                        lastStateChange = vmTable[vmId].InitialBackupDateTime;
                        Log(methodName,
                            "Dates are equal, returning lastStateChange = " + lastStateChange.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                    else
                    {
                        Log(methodName, "Dates are not equal");
                        // The new power-on time is stored before the timestamp is reset, so the
                        // next call with this same value takes the equal branch.
                        vmTable[vmId].LastPoweredOnDateTime = lastPoweredOnFromConfig;
                        vmTable[vmId].InitialBackupDateTime = DateTime.Now;
                        lastStateChange = vmTable[vmId].InitialBackupDateTime;
                        Log(methodName,
                            "Updated LastPoweredOnDateTime to " +
                            vmTable[vmId].LastPoweredOnDateTime.ToString("yyyy/MM/dd HH:mm:ss"));
                        Log(methodName,
                            "Updated InitialBackupDateTime to " +
                            vmTable[vmId].InitialBackupDateTime.ToString("yyyy/MM/dd HH:mm:ss"));
                    }
                }
                else
                {
                    Log(methodName, "vm not found in table");
                    // On first sight of a VM, the returned time is now, which stays the returned
                    // value for later calls with the same power-on time.
                    vmTable[vmId] = new VmDateTimes
                    {
                        LastPoweredOnDateTime = lastPoweredOnFromConfig,
                        InitialBackupDateTime = DateTime.Now
                    };
                    lastStateChange = vmTable[vmId].InitialBackupDateTime;
                    Log(methodName,
                        "Inserted LastPoweredOnDateTime = " +
                        vmTable[vmId].LastPoweredOnDateTime.ToString("yyyy/MM/dd HH:mm:ss"));
                    Log(methodName,
                        "Inserted InitialBackupDateTime = " +
                        vmTable[vmId].InitialBackupDateTime.ToString("yyyy/MM/dd HH:mm:ss"));
                }

                Log(methodName, "Returning lastStateChange = " + lastStateChange.ToString("yyyy/MM/dd HH:mm:ss"));
            }
            catch (Exception ex)
            {
                Log(methodName, "Exception during GetLastStateChangeForVm", ex);
                throw;
            }
            return lastStateChange;
        }

        /// <summary>
        /// GetType() gives the runtime type, so a derived class logs under its own name; the
        /// overload carrying the exception is used only when one is given.
        /// </summary>
        protected void Log(string methodName, string message, Exception ex = null)
        {
            if (ex == null)
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
            }
            else
            {
                logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message, ex);
            }
        }
    }
}
