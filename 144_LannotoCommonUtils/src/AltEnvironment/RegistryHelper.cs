/*
 * Reads one named value from the Windows NT CurrentVersion registry key and casts it to the
 * requested type.
 */
using System;
using Microsoft.Win32;
using Lannoto.Common.Tracing;

namespace Lannoto.Common.Utils.AltEnvironment
{
    internal static class RegistryHelper
    {
        internal static T GetRegistryCurrentVersion<T>(string valueName)
        {
            try
            {
                // A missing value yields the string.Empty default, so asking for int then throws
                // InvalidCastException, which Version catches to fall back.
                return (T)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", valueName, string.Empty);
            }
            catch (Exception e)
            {
                Tracer.Error("Failed to get "+ valueName + " from HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", e, typeof(RegistryHelper), "GetRegistryCurrentVersion");
                // Logging and then rethrowing keeps the original exception and stack trace for
                // callers.
                throw;
            }
        }
    }
}
