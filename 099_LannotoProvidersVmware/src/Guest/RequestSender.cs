/*
 * Sends commands to an agent running inside a VMware guest and turns its text replies into
 * results. Each public method passes the shared guest path and authentication to
 * GuestOperations.PerformGuestAgentOperation with one operation code, decodes the returned bytes
 * as UTF-8 and compares the text with an expected token such as "SUCCESS" or "FREEZE". On a failed
 * reply it logs any text after an "EXCEPTION\n" marker. Every request needs a non-null guest path.
 * IsHelperResponsive, TakeShadowCopy and ReleaseFreeze turn exceptions into a failed result, while
 * the other methods let them reach the caller.
 */
using System;
using System.Reflection;
using Lannoto.Vmb.SharedContracts.Data.Controllers;

namespace Lannoto.Providers.Vmware.Guest
{
    /// <summary>
    /// All four fields are set once in the constructor and read by every request, so an instance is
    /// bound to one guest path and one set of credentials.
    /// </summary>
    class RequestSender
    {
        /// <summary>
        /// A null value stands for "agent not yet pushed"; each request method checks it before
        /// contacting the guest.
        /// </summary>
        private readonly string m_guestPath;
        private readonly Vim25Api.GuestAuthentication m_guestAuth;
        private readonly GuestOperations m_guestOperations;
        /// <summary>
        /// May be null, in which case Log does nothing and requests still run.
        /// </summary>
        private readonly Contracts.Interfaces.Logging.ILogProvider m_logger;
        
        public RequestSender(string guestPath, Vim25Api.GuestAuthentication guestAuth, GuestOperations guestOperations, Contracts.Interfaces.Logging.ILogProvider logger)
        {
            m_guestPath = guestPath;
            m_guestAuth = guestAuth;
            m_guestOperations = guestOperations;
            m_logger = logger;
        }

        /// <summary>
        /// Labels each trace entry with the runtime type name and the calling method's name, and
        /// passes the exception to Trace only when one is supplied.
        /// </summary>
        private void Log(string methodName, string message, Exception e = null)
        {
            if (m_logger == null) return;
            var methodLabel = m_logger.GetTypeMethodLabel(GetType().ToString(), methodName);
            if (e == null)
            {
                m_logger.Trace(methodLabel,message);
            }
            else
            {
                m_logger.Trace(methodLabel, message, e);
            }
        }

        /// <summary>
        /// Pulls the error text out of a failed reply. Only replies that start with "ERROR"
        /// (case-sensitive) and contain "EXCEPTION\n" qualify; for example
        /// "ERROR\nEXCEPTION\nAccess denied" yields "Access denied". Any other reply, including
        /// "SUCCESS", yields an empty string.
        /// </summary>
        private string GetExceptionMessage(string response)
        {
            if (response.StartsWith("ERROR") && response.Contains("EXCEPTION\n"))
            {
                // Adding the marker length (10 characters) skips past the marker, so only the text
                // after its first occurrence is returned.
                return response.Substring(response.IndexOf("EXCEPTION\n", StringComparison.OrdinalIgnoreCase) + "EXCEPTION\n".Length);
            }
            return "";
        }
        
        //------------------------------------------------------------------------------
        // Check that the agent can respond to our messages
        //------------------------------------------------------------------------------
        public bool IsHelperResponsive()
        {
            // The method name is read through reflection and used only to label log entries.
            string methodName = MethodBase.GetCurrentMethod().Name;
            try
            {
                // Because this throw is inside the try, a missing guest path is logged and
                // reported as false rather than reaching the caller.
                if (m_guestPath == null) throw new Exception("Please push the agent to the guest first");
                // Unlike the other requests, this one passes a ten-second timeout and 0 as the
                // last argument.
                var response = m_guestOperations.PerformGuestAgentOperation(m_guestPath, m_guestAuth, Lannoto.Contracts.Data.Vmware.GuestHelper.GuestAgentOperation.TestComms, TimeSpan.FromSeconds(10), 0);
                var resultString = System.Text.Encoding.UTF8.GetString(response);
                // The match is exact, so a reply with trailing whitespace or extra text counts as
                // not responsive.
                if (resultString == "SUCCESS")
                {
                    Log(methodName, $"Request succeeded");
                    return true;
                }

                Log(methodName, $"REQUEST FAILED");
                Log(methodName, $"Exception text = {GetExceptionMessage(resultString)}");
                return false;
            }
            catch (Exception e)
            {
                Log(methodName, $"REQUEST FAILED", e);
                return false;
            }
        }

        //------------------------------------------------------------------------------
        // Fire the message to register with VSS for freezes
        //------------------------------------------------------------------------------
        public BaseResult RegisterLannotoWriter()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, $"Sending request...");
            // This check sits outside any try, so the caller receives the exception, as it does
            // for any exception thrown by the guest operation.
            if (m_guestPath == null) throw new Exception("Please push the agent to the guest first");
            // Do not use a timeout.  For whatever reason the wstool call does not return
            // until the thread dies.  In this instance just trust that everything will
            // work
            var response = m_guestOperations.PerformGuestAgentOperation(m_guestPath, m_guestAuth, Lannoto.Contracts.Data.Vmware.GuestHelper.GuestAgentOperation.RegisterWriter, new TimeSpan(), 1);
            var resultString = System.Text.Encoding.UTF8.GetString(response);
            if (resultString == "SUCCESS")
            {
                Log(methodName, $"Request succeeded");
                return BaseResult.Success;
            }

            Log(methodName, $"REQUEST FAILED");
            Log(methodName, $"Exception text = {GetExceptionMessage(resultString)}");
            return BaseResult.Failed;
        }

        //------------------------------------------------------------------------------
        // We have finished backing up anything we need to backup, we can let the shadow
        // copies and services go back to their normal behaviour
        //------------------------------------------------------------------------------
        public BaseResult DeregisterLannotoWriter()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, $"Sending request...");
            // As in RegisterLannotoWriter, a missing path or a failing guest call throws to the
            // caller instead of returning Failed.
            if (m_guestPath == null) throw new Exception("Please push the agent to the guest first");
            // Do not use a timeout.  For whatever reason the wstool call does not return
            // until the thread dies.  In this instance just trust that everything will
            // work
            var response = m_guestOperations.PerformGuestAgentOperation(m_guestPath, m_guestAuth, Lannoto.Contracts.Data.Vmware.GuestHelper.GuestAgentOperation.DeregisterWriter, new TimeSpan(), 1);
            var resultString = System.Text.Encoding.UTF8.GetString(response);
            if (resultString == "SUCCESS")
            {
                Log(methodName, $"Request succeeded");
                return BaseResult.Success;
            }

            Log(methodName, $"REQUEST FAILED");
            Log(methodName, $"Exception text = {GetExceptionMessage(resultString)}");
            return BaseResult.Failed;
        }


        //------------------------------------------------------------------------------
        // Create a shadow copy and ask all writers to freeze if possible
        //------------------------------------------------------------------------------
        public BaseResult TakeShadowCopy()
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            try
            {
                Log(methodName, $"Sending request...");
                if (m_guestPath == null) throw new Exception("Please push the agent to the guest first");
                // A zero TimeSpan is passed, as in the other state-changing requests.
                var response = m_guestOperations.PerformGuestAgentOperation(m_guestPath, m_guestAuth, Lannoto.Contracts.Data.Vmware.GuestHelper.GuestAgentOperation.TakeShadowCopy, new TimeSpan(), 1);
                var resultString = System.Text.Encoding.UTF8.GetString(response);
                // The success token for this operation is "FREEZE", not "SUCCESS"; a "SUCCESS"
                // reply here is reported as Failed.
                if (resultString == "FREEZE")
                {
                    Log(methodName, $"Request succeeded");
                    return BaseResult.Success;
                }

                Log(methodName, $"REQUEST FAILED");
                Log(methodName, $"Exception text = {GetExceptionMessage(resultString)}");
                return BaseResult.Failed;
            }
            catch (Exception e)
            {
                // Any exception, including the missing-path one thrown above, is logged and
                // becomes Failed.
                Log(methodName, $"Exception in TakeShadowCopy Call", e);
                return BaseResult.Failed;
            }
        }

        //------------------------------------------------------------------------------
        // Tell the system to unfreeze the filesystem and log any writers who were unable
        // to successfully release the freeze
        //------------------------------------------------------------------------------
        public BaseResult ReleaseFreeze(out string failedWriters)
        {
            // Assigned before anything else so the out value is empty on every path except the
            // writer-error case.
            failedWriters = "";
            string methodName = MethodBase.GetCurrentMethod().Name;
            try
            {
                Log(methodName, $"Sending request...");
                if (m_guestPath == null) throw new Exception("Please push the agent to the guest first");
                var response = m_guestOperations.PerformGuestAgentOperation(m_guestPath, m_guestAuth, Lannoto.Contracts.Data.Vmware.GuestHelper.GuestAgentOperation.ReleaseFreeze, new TimeSpan(), 1);
                var resultString = System.Text.Encoding.UTF8.GetString(response);
                if (resultString == "SUCCESS")
                {
                    Log(methodName, $"Request succeeded");
                    return BaseResult.Success;
                }
                // Writer errors are matched by prefix. The whole reply, prefix included, goes back
                // in failedWriters while the result is still Success, so callers must check
                // failedWriters to notice writers that did not release.
                if(resultString.StartsWith("WRITERERROR"))
                {
                    Log(methodName, $"Request succeeded with writer error");
                    failedWriters = resultString;
                    return BaseResult.Success;
                }

                Log(methodName, $"REQUEST FAILED");
                Log(methodName, $"Exception text = {GetExceptionMessage(resultString)}");
                return BaseResult.Failed;
            }
            catch (Exception e)
            {
                Log(methodName, $"Exception in ReleaseFreeze Call", e);
                return BaseResult.Failed;
            }
        }

        //------------------------------------------------------------------------------
        // Query if any VSS writers return any metadata which we need to store in the 
        // backup's xml metadata file
        //------------------------------------------------------------------------------
        public BaseResult GetVssDetails(out string metadata)
        {
            metadata = "";
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, $"Sending request...");
            // No try surrounds this method, so a missing path or a failing guest call throws to
            // the caller.
            if (m_guestPath == null) throw new Exception("Please push the agent to the guest first");
            var response = m_guestOperations.PerformGuestAgentOperation(m_guestPath, m_guestAuth, Lannoto.Contracts.Data.Vmware.GuestHelper.GuestAgentOperation.GetVssDetails, new TimeSpan(), 1);
            string resultString = System.Text.Encoding.UTF8.GetString(response);
            // A prefix match is used here because the reply carries the metadata after the token,
            // unlike the exact matches elsewhere.
            if (resultString.StartsWith("SUCCESS"))
            {
                Log(methodName, $"Request succeeded");
                // Skips the eight characters of "SUCCESS\n", so a reply of "SUCCESS\n<xml>" yields
                // "<xml>". A reply that is exactly "SUCCESS" with no newline yields empty
                // metadata.
                metadata = resultString.Length >= "SUCCESS\n".Length ? resultString.Substring("SUCCESS\n".Length) : "";
                return BaseResult.Success;
            }

            Log(methodName, $"REQUEST FAILED");
            Log(methodName, $"Exception text = {GetExceptionMessage(resultString)}");
            return BaseResult.Failed;
        }

        //------------------------------------------------------------------------------
        // Tell VSS that the backup has completed
        //------------------------------------------------------------------------------
        public BaseResult BackupComplete(bool success, out string failedWriters)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            failedWriters = "";
            Log(methodName, $"Sending request...");
            // Thrown outside any try; the same holds for exceptions from either guest operation
            // below.
            if (m_guestPath == null) throw new Exception("Please push the agent to the guest first");
            byte[] response;
            // The success flag picks the operation code, BackupSuccess or BackupFailed; both use
            // the same timeout and final argument.
            if(success)
                response = m_guestOperations.PerformGuestAgentOperation(m_guestPath, m_guestAuth, Lannoto.Contracts.Data.Vmware.GuestHelper.GuestAgentOperation.BackupSuccess, new TimeSpan(), 1);
            else
                response = m_guestOperations.PerformGuestAgentOperation(m_guestPath, m_guestAuth, Lannoto.Contracts.Data.Vmware.GuestHelper.GuestAgentOperation.BackupFailed, new TimeSpan(), 1);
            string resultString = System.Text.Encoding.UTF8.GetString(response);
            if (resultString == "SUCCESS")
            {
                Log(methodName, $"Request succeeded");
                return BaseResult.Success;
            }
            // Writer errors are accepted only when reporting a successful backup. After a
            // BackupFailed request, a "WRITERERROR" reply falls through to Failed and
            // failedWriters stays empty.
            if(success && resultString.StartsWith("WRITERERROR"))
            {
                Log(methodName, $"Request succeeded with writer error");
                // As in ReleaseFreeze, the full reply text is returned, not a parsed list of
                // writers.
                failedWriters = resultString;
                return BaseResult.Success;
            }

            Log(methodName, $"REQUEST FAILED");
            Log(methodName, $"Exception text = {GetExceptionMessage(resultString)}");
            return BaseResult.Failed;
        }

        //------------------------------------------------------------------------------
        // Quit the agent - ensures that the file handles are all cleaned up etc.
        //------------------------------------------------------------------------------
        public BaseResult Quit()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, $"Sending request...");
            // Like the other methods without a try, Quit throws to the caller when no agent path
            // is set or the guest call fails.
            if (m_guestPath == null) throw new Exception("Please push the agent to the guest first");
            var response = m_guestOperations.PerformGuestAgentOperation(m_guestPath, m_guestAuth, Lannoto.Contracts.Data.Vmware.GuestHelper.GuestAgentOperation.Quit, new TimeSpan(), 1);
            string resultString = System.Text.Encoding.UTF8.GetString(response);
            // Only an exact "SUCCESS" reply counts; any other text is logged with its extracted
            // exception message and returned as Failed.
            if (resultString == "SUCCESS")
            {
                Log(methodName, $"Request succeeded");
                return BaseResult.Success;
            }

            Log(methodName, $"REQUEST FAILED");
            Log(methodName, $"Exception text = {GetExceptionMessage(resultString)}");
            return BaseResult.Failed;
        }
    }
}
