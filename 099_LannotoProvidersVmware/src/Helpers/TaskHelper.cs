/*
 * Polls a vSphere task through the property collector until it leaves the queued or running state,
 * reporting progress to an optional callback and logging through an optional provider. Both public
 * extension methods call one private loop, and differ only in whether the task's result is fetched
 * and returned. Each pass re-reads the task's state, error and progress, plus its result when
 * asked. It sleeps half a second while the task is pending, throws on an error state, and
 * otherwise reports 100 and returns. Failures in the callback or in extra fault logging are caught
 * and logged so they cannot abort the wait.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Newtonsoft.Json;
using System;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Vim25Api;

namespace Lannoto.Providers.Vmware.Helpers
{
    public static class TaskHelper
    {
        /// <summary>
        /// Blocks until the task finishes; the task's result property is never fetched.
        /// </summary>
        public static void WaitForTask(this SessionManager session, ManagedObjectReference taskManagedObjectRef, ILogProvider logProvider = null, Action<int> progress = null)
        {
            WaitForTask(session, taskManagedObjectRef, logProvider, progress, false);
        }

        /// <summary>
        /// Returns the task's result reference, or null if the final fetch held no managed object
        /// reference.
        /// </summary>
        public static ManagedObjectReference WaitForTaskAndGetMor(this SessionManager session, ManagedObjectReference taskManagedObjectRef, ILogProvider logProvider = null, Action<int> progress = null)
        {
            return WaitForTask(session, taskManagedObjectRef, logProvider, progress, true);
        }

        /// <summary>
        /// Throws ALTERR_VMWARETASKHELPER_001 with fault text when the task ends in error, or
        /// ALTERR_VMWARETASKHELPER_002 when the collector returns null.
        /// </summary>
        private static ManagedObjectReference WaitForTask(SessionManager session, ManagedObjectReference taskManagedObjectRef, ILogProvider logProvider = null, Action<int> progress = null, bool returnMor = false)
        {
            var currentProgress = 0;
            // Reports 0 before the first fetch, so callers see a start even if the task is already
            // finished.
            SafeInvoke(progress, 0, logProvider);
            Log(logProvider, string.Format("Started waiting for task. Return MOR = {0}", returnMor));
            var objSpecs = new ObjectSpec[]
            {
                new ObjectSpec
                {
                    obj = taskManagedObjectRef,
                    skip = false
                }
            };
            // The result path is requested only when returnMor is set; the plain wait asks for
            // three properties instead of four.
            var propSpec = new PropertySpec
            {
                type = "Task",
                pathSet = returnMor ?
                new String[] { "info.state", "info.result", "info.error", "info.progress" } :
                new String[] { "info.state", "info.error", "info.progress" }
            };
            var propFilterSpec = new PropertyFilterSpec
            {
                objectSet = objSpecs,
                propSet = new PropertySpec[]
                {
                    propSpec
                }
            };
            while (true)
            {
                var req = new RetrievePropertiesExRequest(session.ServiceContent.propertyCollector, new PropertyFilterSpec[] { propFilterSpec }, new RetrieveOptions());
                var result = session.VimService.RetrievePropertiesEx(req).returnval;
                // A null result leaves the loop and falls through to the
                // ALTERR_VMWARETASKHELPER_002 exception below.
                if (result == null)
                {
                    break;
                }
                foreach (var objContent in result.objects)
                {
                    if (objContent.propSet != null)
                    {
                        // Defaults to queued, so a fetch carrying no state value is treated as
                        // pending and polled again.
                        var state = TaskInfoState.queued;
                        var performedProgress = 0;
                        ManagedObjectReference mor = null;
                        foreach (var prop in objContent.propSet)
                        {
                            if (prop.val is TaskInfoState)
                            {
                                var propLocal = (TaskInfoState)prop.val;
                                state = (TaskInfoState)propLocal;
                            }
                            else
                            {
                                if (returnMor)
                                {
                                    var morLocal = prop.val as ManagedObjectReference;
                                    if (morLocal != null)
                                    {
                                        mor = morLocal;
                                        // Once a reference is taken as the result, the loop moves
                                        // to the next property and skips the progress check.
                                        continue;
                                    }
                                }
                                if (prop.val is int)
                                {
                                    var propProgress = (int)prop.val;
                                    performedProgress = propProgress;
                                }
                            }
                        }
                        // Progress is reported only when it changes. Fetches of 0, 40, 40, 100
                        // invoke the callback with 40 and then 100 here, and completion below
                        // invokes it with 100 again.
                        if (performedProgress != currentProgress)
                        {
                            currentProgress = performedProgress;
                            SafeInvoke(progress, performedProgress, logProvider);
                        }
                        if (state == (TaskInfoState.running) || state == (TaskInfoState.queued))
                        {
                            // There is no timeout: polling continues until the task leaves these
                            // states or the collector returns null.
                            Thread.Sleep(500);
                        }
                        else
                        {
                            if (state == (TaskInfoState.error))
                            {
                                var error = "No errors from vSphere";
                                // Reads the first fetched property, and uses it only if its value
                                // is a LocalizedMethodFault; otherwise the default message stays.
                                if (objContent.propSet.Length > 0)
                                {
                                    if (objContent.propSet[0] != null)
                                    {
                                        var fault = objContent.propSet[0].val as LocalizedMethodFault;
                                        if (fault != null)
                                        {
                                            error = string.Format("{0} : {1}", fault.fault, fault.localizedMessage);
                                            BuildExtraErrorTracing(fault, logProvider);
                                        }
                                    }
                                }
                                Log(logProvider, string.Format("Failed to monitor task. Return MOR = {0}", returnMor));
                                // The message joins the code and the error text with |^|.
                                throw new Exception($"ALTERR_VMWARETASKHELPER_001|^|{error}");
                            }
                            // Any state other than error, queued or running reports 100, then
                            // returns the captured reference, or null when none was requested.
                            SafeInvoke(progress, 100, logProvider);
                            if (returnMor)
                            {
                                Log(logProvider, "Task completed. Returning MoRef");
                                return mor;
                            }
                            return null;
                        }
                    }
                }
            }
            Log(logProvider, $"Error while monitoring task. Return MOR = {returnMor}");
            throw new Exception("ALTERR_VMWARETASKHELPER_002");
        }

        /// <summary>
        /// A null callback does nothing; an exception from the callback is logged and dropped.
        /// </summary>
        private static void SafeInvoke(this Action<int> progress, int value, ILogProvider logProvider)
        {
            try
            {
                progress?.Invoke(value);
            }
            catch (Exception ex)
            {
                Log(logProvider, "Error occurred while reporting progress.", ex);
            }
        }

        /// <summary>
        /// Logs each fault message as indented JSON, one per line. Any exception, including the one
        /// foreach throws on a null message list, is logged instead of raised.
        /// </summary>
        private static void BuildExtraErrorTracing(LocalizedMethodFault localizedMethodFault, ILogProvider logProvider)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                foreach (var localizableMsg in localizedMethodFault.fault.faultMessage)
                {
                    sb.AppendLine(JsonConvert.SerializeObject(localizableMsg, Formatting.Indented));
                }
                Log(logProvider, sb.ToString());
            }
            catch (Exception ex)
            {
                Log(logProvider, "Failed to get extra error logging", ex);
            }
        }

        /// <summary>
        /// CallerMemberName supplies the calling method, so the label names WaitForTask, SafeInvoke
        /// or BuildExtraErrorTracing. With no provider, nothing is logged.
        /// </summary>
        private static void Log(ILogProvider logProvider, string text, Exception ex = null, [CallerMemberName] string methodName = null)
        {
            logProvider?.Trace(logProvider.GetTypeMethodLabel(nameof(TaskHelper), methodName), text, ex);
        }
    }
}
