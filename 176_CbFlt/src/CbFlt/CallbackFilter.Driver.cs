using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace CbFlt
{
    /// <summary>
    /// Installing, removing and querying the filter driver, detaching it and reading its cached
    /// rules, through CbFlt3.dll.
    /// </summary>
    public partial class CallbackFilter
    {
        private const string cbfltdll = "CbFlt3.dll";

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern unsafe int CbFltInstallDriver(char* FileName, sbyte* ProductName, uint Altitude, int FilterMode, int* RebootNeeded);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern unsafe int CbFltUninstallDriver(sbyte* ProductName, int* RebootNeeded);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        private static extern unsafe int CbFltGetDriverStatus(sbyte* ProductName, int* Installed, int* VersionHigh, int* VersionLow, SERVICE_STATUS* ServiceStatus);

        /// <summary>
        /// The filter manager altitude that the next InstallDriverEx registers the driver at.
        /// </summary>
        public static uint Altitude { get; set; }

        /// <summary>
        /// Installs the driver file under ProductName; Reboot tells whether Windows must restart first.
        /// </summary>
        public static unsafe void InstallDriverEx(string FileName, string ProductName, CbFltFilterMode Mode, ref bool Reboot)
        {
            IntPtr pFileName = Marshal.StringToHGlobalUni(FileName);
            IntPtr pProductName = Marshal.StringToHGlobalAnsi(ProductName);
            try
            {
                int reboot = 0;
                if (CbFltInstallDriver((char*)pFileName, (sbyte*)pProductName, Altitude, (int)Mode, &reboot) == 0)
                {
                    throw new ECBFltError(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                Reboot = reboot != 0;
            }
            finally
            {
                Marshal.FreeHGlobal(pFileName);
                Marshal.FreeHGlobal(pProductName);
            }
        }

        /// <summary>
        /// Removes the driver installed under ProductName.
        /// </summary>
        public static unsafe void UninstallDriver(string ProductName, ref bool Reboot)
        {
            IntPtr pProductName = Marshal.StringToHGlobalAnsi(ProductName);
            try
            {
                int reboot = 0;
                if (CbFltUninstallDriver((sbyte*)pProductName, &reboot) == 0)
                {
                    throw new ECBFltError(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                Reboot = reboot != 0;
            }
            finally
            {
                Marshal.FreeHGlobal(pProductName);
            }
        }

        /// <summary>
        /// Tells whether the driver of ProductName is installed, its version (high and low words)
        /// and the state of its service.
        /// </summary>
        public static unsafe void GetDriverStatus(string ProductName, ref bool Installed, ref int VersionHigh, ref int VersionLow, ref SERVICE_STATUS ServiceStatus)
        {
            IntPtr pProductName = Marshal.StringToHGlobalAnsi(ProductName);
            try
            {
                int installed = 0, high = 0, low = 0;
                SERVICE_STATUS status = default(SERVICE_STATUS);
                if (CbFltGetDriverStatus((sbyte*)pProductName, &installed, &high, &low, &status) == 0)
                {
                    throw new ECBFltError(new Win32Exception(Marshal.GetLastWin32Error()).Message);
                }
                Installed = installed != 0;
                VersionHigh = high;
                VersionLow = low;
                ServiceStatus = status;
            }
            finally
            {
                Marshal.FreeHGlobal(pProductName);
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        private bool GetActive()
        {
            return this.mFilterActive;
        }

        /// <summary>
        /// Detaches the live filter; the cached rules stay for the next attach.
        /// </summary>
        private void DetachFilterInternal(bool WaitForCompletion)
        {
            CheckActive();
            PlatformInvoke.CbFltDetach(mFilterId, WaitForCompletion ? 1 : 0);
            this.mFilterActive = false;
            this.mFilterId = unchecked((uint)(uint.MaxValue));
        }

        /// <summary>
        /// Releases the native state: the live filter, then the rules linked into the list head.
        /// The head itself is freed by DisposeManaged.
        /// </summary>
        private unsafe void DisposeUnmanaged()
        {
            if (this.mFilterActive)
            {
                DetachFilterInternal(false);
            }
            PlatformInvoke.CbFltDestroyFileAccessRuleList(mListHead);
        }

        /// <summary>
        /// Reads the Index-th (one-based) cached rule of the given class (1 filter, 2 pass-through).
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private unsafe bool GetFilterRuleExInt(int Index, int RuleClass, out string Mask, out string EaName, out CbFltAccessFlags AccessFlags, out CbFltCallbackFlags CallbackFlags)
        {
            Mask = string.Empty;
            EaName = string.Empty;
            AccessFlags = CbFltAccessFlags.None;
            CallbackFlags = CbFltCallbackFlags.None;
            int count = PlatformInvoke.CbFltGetCountOfAccessRules(mListHead);
            int found = 0;
            for (int i = 1; i <= count; i++)
            {
                _List_Item* item = PlatformInvoke.CbFltGetFileAccessRuleByIndex(mListHead, i);
                if (item == null || item->RuleClass != RuleClass || ++found != Index)
                {
                    continue;
                }
                Mask = item->Mask == null ? string.Empty : new string(item->Mask);
                EaName = item->EaName == null ? string.Empty : new string(item->EaName);
                AccessFlags = (CbFltAccessFlags)item->AccessFlag;
                CallbackFlags = (CbFltCallbackFlags)item->CallbackFlag;
                return true;
            }
            return false;
        }
    }
}

