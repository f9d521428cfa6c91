/*
 * Marks exceptions with boolean flags stored in Exception.Data and reads them back, for recovery
 * actions and network drops.
 */
using System;
using System.Linq;
using Lannoto.Common.Error;

namespace Lannoto.Store.Contracts
{
    public static class OperationHelper
    {
        /// <summary>
        /// Error codes written as unchecked casts, so values above int.MaxValue fit in an int as
        /// negative numbers.
        /// </summary>
        public static readonly int[] DiskTempErrors = { unchecked((int)0x80070015), unchecked((int)0x80070035), unchecked((int)0x8007003B), unchecked((int)0x80070040), unchecked((int)0x800704CF) };

        public const string RecoveryActionTakenKey = "LannotoRecoveryActionTaken";

        public const string NetworkDropErrorDetectedKey = "LannotoNetworkDropErrorDetected";

        public static void SetExeptionFlag(Exception ex, string key)
        {
            ex.Data[key] = true;
        }

        public static bool GetExeptionFlag(Exception ex, string key)
        {
            // Searches every exception that All() returns. A missing entry or a non-bool value
            // counts as false, so only a stored true makes the result true.
            return ex.All().Any(e => (e.Data[key] as bool?) ?? false);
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
    }
}
