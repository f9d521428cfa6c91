/*
 * Declares the native entry points of CbFlt3.dll and two small heap helpers that CallbackFilter
 * calls. Strings are passed as raw pointers: masks and file names as UTF-16 `char*` from
 * StringToHGlobalUni, and product names, EA names and the license key as ANSI `sbyte*`; the caller
 * allocates and frees each buffer around the call. The rule functions come in two sets. The
 * `...ToCache` calls work on a list whose head the wrapper allocates with @new and initializes
 * with InitializeListHead. The FilterId calls act on an attached filter. Wrapper calls pass
 * RuleClass 1 for filter rules and 2 for pass-through rules.
 */
using System;
using System.Security;
using System.Runtime.InteropServices;

namespace CbFlt
{
	/// <summary>
	/// Every member is static and the class holds no state; `unsafe` lets pointer types appear in
	/// the signatures, so callers need an unsafe context.
	/// </summary>
	unsafe public class PlatformInvoke
	{
        /// <summary>
        /// Every import binds to this one file name, resolved through the normal DLL search on the
        /// first call.
        /// </summary>
        private const string cbfltdll = "CbFlt3.dll";

		//
		// VCB Functions
		//

		[DllImport(cbfltdll)]
		public static extern int CbFltInitializeDll(void* DeviceObject);

		/// <summary>
		/// Without SetLastError, Marshal.GetLastWin32Error after this call does not reflect it; the
		/// same holds for each import declared without it.
		/// </summary>
		[DllImport(cbfltdll)]
		public static extern void CbFltDisposeDll();

		//
		// VCB Methods
		//

		[DllImport(cbfltdll, SetLastError=true)]
		[SuppressUnmanagedCodeSecurity]
		public static extern int CbFltAttach(void* Context, CBFLT_VCB* VCB);

        /// <summary>
        /// Takes a context pointer and an int wait flag, unlike CbFltDetach further down, which
        /// takes a FilterId.
        /// </summary>
        [DllImport(cbfltdll)]
		[SuppressUnmanagedCodeSecurity]
		public static extern int CbFlt3Detach(void* Context, int WaitForCallCompletion);

		[DllImport(cbfltdll)]
		[SuppressUnmanagedCodeSecurity]
		public static extern void CbFltResetModuleEventSource(void* Context);

        /// <summary>
        /// In the wrapper's calls, one of AccessFlag and CallbackFlag is always zero, so a single
        /// call adds either an access rule or a callback rule. A nonzero return means success.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
            [SuppressUnmanagedCodeSecurity]
		public static extern int CbFltAcceptRule(uint FilterId, char* Mask, uint AccessFlag, uint CallbackFlag);

        /// <summary>
        /// EaName may be null; AddPassThroughAccessRule and AddPassThroughCallbackRule pass null
        /// here.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
            [SuppressUnmanagedCodeSecurity]
		public static extern int CbFltAcceptRuleEx(uint FilterId, uint RuleClass, char* Mask, sbyte* EaName, uint AccessFlag, uint CallbackFlag);

		/// <summary>
		/// The second argument receives the rule class, 1 or 2, from CallbackFilter; MaskName
		/// carries the mask text.
		/// </summary>
		[DllImport(cbfltdll)]
		[SuppressUnmanagedCodeSecurity]
		public static extern int CbFltRemoveRuleByMask(uint FilterId, uint Mask, char* MaskName, uint AccessFlag, uint CallbackFlag);

        //
        // Through Pre Create Support code
        //

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern _FILE_OBJECT* CbFltGetOriginatorToken(CBFLT_VCB* VCB);

        /// <summary>
        /// The VCB pointer comes from CallbackFilter's VCB property, and ResetTimeout requires an
        /// active filter before calling.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltResetTimeout(CBFLT_VCB* VCB, uint Timeout);

        /// <summary>
        /// CreateNonCbFile passes 0 as FileAttributes. The returned handle is wrapped in a
        /// SafeFileHandle with ownsHandle true, so disposing that wrapper closes the handle.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void* CbFltCreateNonCbFile(char* FileName, int FileAttributes, uint DesiredAccess, uint CreateDisposition, uint FlagsAndAttributes, sbyte* LicenseKey);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void* CbFltOpenFileHandle(char* FileName, sbyte* LicenseKey);

        /// <summary>
        /// IntPtr.Zero arguments for SecurityAttributes or TemplateFile reach this call as null
        /// pointers.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void* CbFltCreateVirtualFile(
            uint FilterId, 
            char* FileName, 
            uint DesiredAccess, 
            uint ShareMode, 
            Win32PInvoke._SECURITY_ATTRIBUTES* SecurityAttributes,
            uint CreationDisposition,
            uint FlagsAndAttributes,
            void* TemplateFile,
            sbyte* LicenseKey);

        //
        // Helper method to translate NTStatus to Win32Errror code
        //
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern uint CbFltGetWin32ErrorFromNtStatus(int Status);

        //
        // List Management code, used by the wrapper to manage the CBFlt rule lists
        //
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void InitializeListHead(_LIST_ENTRY* Handle);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int IsListEmpty(_LIST_ENTRY* Handle);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern _List_Item* CbFltNewFileAccessRule(char* Mask, sbyte* EaName, uint AccessFlag, uint CallbackFlag, uint DisabledFlag, int RuleClass);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void CbFltDeleteFileAccessRule(_List_Item* Handle);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void CbFltDestroyFileAccessRuleList(_LIST_ENTRY* Handle);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void CbFltAddToFileAccessRuleList(_LIST_ENTRY* ListHead, _List_Item* Item);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void CbFltDeleteFromFileAccessRuleList(_LIST_ENTRY* ListHead, _List_Item* Item);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern _List_Item* CbFltGetNextFileAccessRule(_LIST_ENTRY* ListHead, _List_Item* ListItem, _List_Item* OldListItem);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern _List_Item* CbFltGetPrevFileAccessRule(_LIST_ENTRY* ListHead, _List_Item* ListItem);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern _List_Item* CbFltGetFileAccessRuleByIndex(_LIST_ENTRY* ListHead, int Index);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltGetCountOfAccessRules(_LIST_ENTRY* ListHead);

        /// <summary>
        /// CallbackFilter takes this path while the filter is inactive, storing rules in the list
        /// at mListHead instead of in a live filter.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltAcceptRuleToCache(_LIST_ENTRY* ListHead, char* Mask, sbyte* EaName, uint AccessFlag, uint CallbackFlag, int RuleClass);

        /// <summary>
        /// CallbackFilter calls this even when the filter is active, after CbFltDeclineAllRules, so
        /// the cached list matches the live rules.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void CbFltDeclineAllRulesFromCache(_LIST_ENTRY* ListHead, int RuleClass);

        /// <summary>
        /// Called unconditionally by the Delete...Rule methods, after the live removal when the
        /// filter is active.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void CbFltRemoveRuleByMaskFromCache(_LIST_ENTRY* ListHead, char* Mask, uint AccessFlag, uint CallbackFlag, int RuleClass);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltWaitForNotificationQueueComplete(uint FilterId);

        /// <summary>
        /// AddBytesToWriteBuffer counts only a return of exactly 1 as success, so any other nonzero
        /// value reads as failure.
        /// </summary>
        [DllImport(cbfltdll)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltExtendWriteBufferLength(uint FilterId, ushort WriteBufferExtraLength);

        [DllImport(cbfltdll)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void CbFltProcessAllReadWrites(uint FilterId);

        [DllImport(cbfltdll)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void CbFltQueueEvents(uint FilterId);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern uint CbFltSetNotificationQueueDepth(uint FilterId, uint Depth);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltReadWriteFileInPreCreateCallback(uint FilterId, int ReadWritePreCreate);

        /// <summary>
        /// The ReadWriteFileInPreCreatePath getter treats any nonzero result as true.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltIsReadWriteFileInPreCreateCallback(uint FilterId);

        public static void* @new(ulong size)
        {
            // AllocHGlobal throws OutOfMemoryException rather than returning null, and the block
            // is not zeroed. That is why CallbackFilter's constructor calls InitializeListHead
            // right after @new(16).
            return Marshal.AllocHGlobal((IntPtr)(long)size).ToPointer();
        }

        public static void delete(void* pointer)
        {
            Marshal.FreeHGlobal((IntPtr)pointer);
        }

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltFlushFilesOnClose(uint FilterId, int Value);

        /// <summary>
        /// The FlushFilesOnClose getter accepts any nonzero value, while the FlushFilesOnOpen and
        /// OwnProcessFiltered getters require exactly 1.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltIsFlushFilesOnClose(uint FilterId);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltForceSectionCloseOnFileOpen(uint FilterId, int Value);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltIsForceSectionCloseOnFileOpen(uint FilterId);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltSetOwnProcessFiltered(uint FilterId, int Value);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltIsOwnProcessFiltered(uint FilterId);

        /// <summary>
        /// The three reparse functions take the static license key set by SetRegistrationKey and no
        /// FilterId, so they work whether or not the filter is attached.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltAddReparsePointRule(char* Mask, char* ReparseMask, sbyte* ProductName, sbyte* LicenseKey);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltDeleteReparsePoint(char* Mask, sbyte* ProductName, sbyte* LicenseKey);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void CbFltDeleteAllReparsePoints(sbyte* ProductName, sbyte* LicenseKey);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern uint CbFltCheckDebugOptions(uint Options);

        /// <summary>
        /// The default-rule functions are keyed only by product name; the wrapper treats only a
        /// return of 1 as success for add, delete and disable.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltAddDefaultRule(char* Mask, uint AccessFlag, sbyte* ProductName);

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltDeleteDefaultRule(char* Mask, uint AccessFlag, sbyte* ProductName);

        /// <summary>
        /// GetFilterDefaultCount casts this uint to int, so a count above int.MaxValue would come
        /// back negative.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern uint CbFltGetDefaultRulesCount(sbyte* ProductName);
        
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltDisableDefaultRules(sbyte* ProductName);
        
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltDeclineAllRules(uint FilterId, int RuleClass);
        
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltSetInstanceContext(void* InstanceContext);
        
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern void* CbFltGetInstanceContext();

        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltDetach(uint FilterId, int WaitForCallCompletion);

        /// <summary>
        /// CallbackFilter calls this only while active, passing 1 or 0; when inactive the setting
        /// is only stored in mProcessFailedRequests.
        /// </summary>
        [DllImport(cbfltdll, SetLastError = true)]
        [SuppressUnmanagedCodeSecurity]
        public static extern int CbFltProcessFailedRequests(uint FilterId, int NtStatusFilter);
    }
}
