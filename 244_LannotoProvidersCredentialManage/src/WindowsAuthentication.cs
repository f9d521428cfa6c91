/*
 * Checks a user name, domain and password and returns a WindowsIdentity for an accepted account,
 * or null otherwise. Under Mono it asks PamLogon whether the user is an administrator and ignores
 * the domain. Elsewhere it calls the Win32 LogonUser with a network logon and builds the identity
 * from the returned token. The log provider may be null, in which case every trace is skipped.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.EndPointBackup.Providers.Authentication;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Lannoto.Providers.CredentialManagement
{
    /// <summary>
    /// http://support.microsoft.com/kb/319223
    /// </summary>
    public static class WindowsAuthentication
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(String lpszUsername, String lpszDomain, String lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private extern static bool CloseHandle(IntPtr token);


        /// <summary>
        /// Values are passed to LogonUser as its logon type, so they must keep these numbers; only
        /// Network is used here.
        /// </summary>
        private enum LogonType : int
        {
            Interactive = 2,
            Network = 3,
            Batch = 4,
            Service = 5,
            Unlock = 7,
            NetworkClearText = 8,
            NewCredentials = 9,
        }

        /// <summary>
        /// Also passed as raw integers to LogonUser; only Default is used.
        /// </summary>
        private enum LogonProvider : int
        {
            Default = 0,
            WinNT35 = 1,
            WinNT40 = 2,
            WinNT50 = 3,
        }

        /// <summary>
        /// Supported by Windows Server 2003 and Windows XP
        /// http://support.microsoft.com/kb/165854
        /// http://support.microsoft.com/kb/248187
        /// </summary>
        public static WindowsIdentity LogonUser(ILogProvider logProvider, string username, string domain, string password)
        {
            // Type.GetType returns non-null for this name only when running on the Mono runtime.
            if (Type.GetType("Mono.Runtime") != null)
            {
                // No Windows logon under Mono: the machine's administrators are checked through PAM.
                return PamLogon.IsAdministrator(username, password) ? new WindowsIdentity(username) : null;
            }
            IntPtr token = IntPtr.Zero;
            bool returnValue = LogonUser(username, domain, password, (int)LogonType.Network, (int)LogonProvider.Default, ref token);

            if (returnValue)
            {
                // A true return with an empty token is still treated as a failed logon and yields
                // null.
                if (token != IntPtr.Zero)
                {
                    if (logProvider != null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Authentication successfull");
                    }

                    WindowsIdentity windowsIdentity = new WindowsIdentity(token);
                    // The handle is closed only after the identity has been built from it; closing
                    // it first would hand WindowsIdentity an invalid handle.
                    CloseHandle(token);

                    return windowsIdentity;
                }
                else
                {
                    if (logProvider != null)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Authentication failed for user");
                    }

                    return null;
                }
            }
            else
            {
                if (logProvider != null)
                {
                    // This reads the error recorded by LogonUser, which SetLastError = true on its
                    // import keeps available.
                    string errorMessage = new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message;
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Authentication failed for user " + errorMessage);
                }

                return null;
            }
        }
    }
}
