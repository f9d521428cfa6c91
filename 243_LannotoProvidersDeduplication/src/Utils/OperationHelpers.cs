using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Deduplication.Utils
{
    /// <summary>
    /// Helper functions for backup/restore operations
    /// </summary>
    public static class OperationHelpers
    {
        // Some disk related WinErrors
        public static readonly int[] DiskTempErrors = new[] {21, 53, 59, 64, 1231};

        #region TotalProtectedVmDataSize

        /// <summary>
        /// Takes an operation object and checks if the result is successfull. If so,
        /// calculates the total protected vm data and adds it to the result object
        /// </summary>
        public static void PopulateTotalProtectedVmDataSizeInResult(BaseOperationResult operationResult,
            IBackupHistoryManager historyManager, ILogProvider logger)
        {
            // Only successful jobs get the total; failed or warned results leave
            // TotalProtectedVmDataSize untouched.
            if (operationResult.JobResult != BaseResult.Success) return;

            logger.Trace(null, MethodBase.GetCurrentMethod(), "Calculating TotalProtectedVmDataSize");
            // Any failure while computing the size is only traced, so populating the result never
            // fails the operation.
            try
            {
                var totalProtectedVmDataSize = historyManager.GetTotalProtectedVmDataSize();
                logger.Trace(null, MethodBase.GetCurrentMethod(), $"TotalProtectedVmDataSize is {totalProtectedVmDataSize.FormatBytesAsHumanReadable()} ({totalProtectedVmDataSize})");
                // A negative total is logged but not stored, so the result keeps its previous
                // value.
                if (totalProtectedVmDataSize >= 0) operationResult.TotalProtectedVmDataSize = totalProtectedVmDataSize;
            }
            catch (Exception ex) { logger.Trace(null, MethodBase.GetCurrentMethod(), "Failed calculating TotalProtectedVmDataSize", ex); }
        }

        #endregion

        #region Exception's Data

        // Defines related constants to exception's Data property 
        public const string RecoveryActionTakenKey = "LannotoRecoveryActionTaken";
        public const string NetworkDropErrorDetectedKey = "LannotoNetworkDropErrorDetected";

        public static void SetExeptionFlag(Exception ex, string key)
        {
            // Flags live in Exception.Data, so they travel with the exception object and can be
            // read back from an outer wrapper through GetExeptionFlag.
            ex.Data[key] = true;
        }

        public static bool GetExeptionFlag(Exception ex, string key)
        {
            // The result is true if any exception in the chain, this one or an inner one, carries
            // the flag set to true.
            bool result = false;
            try
            {
                // The walk stops at the first true flag or at the end of the chain; a null
                // exception returns false.
                while (!result && ex != null) 
                {
                    // A missing key or a value that is not a bool counts as false rather than
                    // failing.
                    result = (ex.Data[key] as bool?) ?? false;
                    ex = ex.InnerException;
                }
            }
            // we don't want any exception here and we don't want to deal with the inner exceptions 
            // that will throw it during lookup
            catch { }

            return result;
        }

        public static void IndicateRecoveryActionTaken(Exception ex)
        {
            SetExeptionFlag(ex, RecoveryActionTakenKey);
        }

        public static bool WasRecoveryActionTaken(Exception ex)
        {
            return GetExeptionFlag(ex, RecoveryActionTakenKey);
        }

        public static void IndicateNetworkDropErrorDetected(Exception ex)
        {
            SetExeptionFlag(ex, NetworkDropErrorDetectedKey);
        }

        public static bool WasNetworkDropErrorDetected(Exception ex)
        {
            return GetExeptionFlag(ex, NetworkDropErrorDetectedKey);
        }

        #endregion

        #region Exception inner traverse
        /// <summary>
        /// Convert exception to an "enumerable exception", a linked list of depth exceptions.
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <returns>Enumareable exception: contains the target exception and all of it's inner exceptions</returns>
        public static IEnumerable<Exception> AsEnumerable(this Exception ex)
        {
            // A null exception yields an empty sequence; the outermost exception comes first, then
            // each InnerException in turn.
            while (ex != null)
            {
                yield return ex;
                ex = ex.InnerException;
            }            
        }

        /// <summary>
        /// Find the first WinError occurance in the exception chain by searching for the error codes provided
        /// </summary>
        /// <param name="ex">Exception</param>
        /// <param name="errorCodes">Error codes to search</param>
        /// <returns>First exception representing the event by the winerror</returns>
        public static Exception FindWinError(this Exception ex, params int[] errorCodes)
        {
            // Each code becomes a prefix such as "[<WindowsError text> 64]", formatted with the
            // invariant culture so digits never depend on the current culture.
            var searchKeys = errorCodes.Select(code => string.Format("[{0} {1}]", CommonStrings.WindowsError, code.ToString(System.Globalization.CultureInfo.InvariantCulture))).ToArray();

            // Find all error events in the exceptions chain (there can be more then one, eg. backup depends on restore that failed due to disk missing)
            // and return the first one happening (64 can also happen later or earlier, as description)
            return AsEnumerable(ex).FirstOrDefault(e => searchKeys.Any(k => e.Message.StartsWith(k)));
        }

        #endregion
    }
}
