/*
 * Static helpers for reporting results and inspecting exceptions. One fills in the protected data
 * size on successful results. The other two walk an exception's inner-exception chain to find
 * Windows error codes that are written into message prefixes.
 */
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Resources.Strings;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Lannoto.Contracts.Deduplication.Utils
{
    public static class OperationHelpers
    {
        public static void PopulateTotalProtectedVmDataSizeInResult(BaseOperationResult operationResult,
            IBackupHistoryManager historyManager)
        {
            // Only results whose JobResult is Success get the size. Any other result is left
            // unchanged.
            if (operationResult.JobResult != BaseResult.Success) return;

            Tracer.Info("Calculating TotalProtectedVmDataSize", MethodBase.GetCurrentMethod().Name, nameof(PopulateTotalProtectedVmDataSizeInResult));

            try
            {
                var totalProtectedVmDataSize = historyManager.GetTotalProtectedVmDataSize();

                Tracer.Info($"TotalProtectedVmDataSize is {Lannoto.Common.Core.StringUtilities.FormatBytesAsHumanReadable(totalProtectedVmDataSize)} ({totalProtectedVmDataSize})",
                    MethodBase.GetCurrentMethod().Name, nameof(PopulateTotalProtectedVmDataSizeInResult));

                // A negative size from the history manager is logged but not stored, so the result
                // keeps its previous value.
                if (totalProtectedVmDataSize >= 0)
                {
                    operationResult.TotalProtectedVmDataSize = totalProtectedVmDataSize;
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged as warnings, so computing this optional figure never
                // fails the operation.
                Tracer.Warn("Failed calculating TotalProtectedVmDataSize", ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        public static IEnumerable<Exception> AsEnumerable(Exception ex)
        {
            // Yields the exception first and then each InnerException in turn. A null argument
            // yields nothing.
            while (ex != null)
            {
                yield return ex;
                ex = ex.InnerException;
            }
        }

        public static Exception FindWinError(Exception ex, params int[] errorCodes)
        {
            // Each code becomes a prefix of the form "[" plus CommonStrings.WindowsError, a space,
            // the invariant-culture number and "]". Code 5, for example, gives the WindowsError
            // text followed by " 5]".
            var searchKeys = errorCodes.Select(code => "[" + CommonStrings.WindowsError + " " + code.ToString(CultureInfo.InvariantCulture) + "]").ToArray();

            // Returns the outermost exception in the chain whose Message begins with any prefix,
            // or null if none does or no codes were given.
            return AsEnumerable(ex).FirstOrDefault(e => searchKeys.Any(k => e.Message.StartsWith(k)));
        }
    }
}
