using System;
using Lannoto.Contracts.Interfaces.Logging;
using Microsoft.Win32;

namespace Lannoto.Base.Utilities.Registry
{
    /// <summary>
    /// Reads and writes string values under HKEY_LOCAL_MACHINE, where the services keep the ids
    /// they generate once (agent, host, offsite worker). Under Mono the values live in Mono's own
    /// registry store.
    /// </summary>
    public static class RegistryUtilities
    {
        /// <summary>
        /// The value as a string, or null when the key or value does not exist or cannot be read
        /// (the failure is logged), so callers create and store a new value.
        /// </summary>
        public static string GetHklmRegistryKey(string keyPath, string valueName, ILogProvider logProvider)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyPath))
                {
                    return key?.GetValue(valueName)?.ToString();
                }
            }
            catch (Exception ex)
            {
                logProvider?.Trace(logProvider.GetTypeMethodLabel(typeof(RegistryUtilities).FullName, nameof(GetHklmRegistryKey)), $"Could not read {keyPath}\\{valueName}", ex);
                return null;
            }
        }

        /// <summary>
        /// Creates the key when missing and stores the value as a string; a failure is logged, and
        /// the caller goes on with the value it generated.
        /// </summary>
        public static void SetHklmRegistryKey(string keyPath, string valueName, string value, ILogProvider logProvider)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(keyPath))
                {
                    key.SetValue(valueName, value, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                logProvider?.Trace(logProvider.GetTypeMethodLabel(typeof(RegistryUtilities).FullName, nameof(SetHklmRegistryKey)), $"Could not write {keyPath}\\{valueName}", ex);
            }
        }
    }
}
