using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;

namespace CbFlt
{
    /// <summary>
    /// CBFlt3 Component
    /// </summary>
    [ToolboxBitmap(typeof(CallbackFilter))]
    [ToolboxItem(true)]
    public partial class CallbackFilter : Component
    {
        /// <summary>
        /// Stored here only while inactive. Once active, AddBytesToWriteBuffer goes straight to the
        /// driver and this field is not updated.
        /// </summary>
        private ushort mWriteBufferExtraSize;
        /// <summary>
        /// uint.MaxValue marks "no filter id yet". Live rule calls need a real id, so they are only
        /// made while mFilterActive is true.
        /// </summary>
        private uint mFilterId;
        /// <summary>
        /// This flag alone decides whether rule calls go to the cache list or to the live filter,
        /// and whether handler setters are allowed.
        /// </summary>
        private bool mFilterActive;
        private bool mUseSystemCache;
        private bool mSerializeCallbacks;
        private bool mProcessCachedCallbacks;
        private bool mProcessFailedRequests;
        private bool mResolveNtDeviceName;
        /// <summary>
        /// Raw pointer supplied through the VCB property. GetOriginatorToken and ResetTimeout
        /// dereference it natively, so it must point at a live VCB.
        /// </summary>
        private IntPtr mVCB;
        /// <summary>
        /// 0 means the count is left to the system. SerializeCallbacks sets both this and the
        /// maximum to 1.
        /// </summary>
        private uint mMinWorkerThreadCount;
        private uint mMaxWorkerThreadCount;
        /// <summary>
        /// Head of the native rule cache, kept in HGlobal memory so native code can link items into
        /// it. Rules added while inactive live here.
        /// </summary>
        private unsafe _LIST_ENTRY* mListHead;

        private CbFltCreateFileEventC mOnCreateFileC;
        private CbFltPostCreateFileEventC mOnPostCreateFileC;
        private CbFltSetAllocationSizeEventC mOnSetAllocationSizeC;
        private CbFltSetEndOfFileEventC mOnSetEndOfFileC;
        private CbFltSetFileAttributesEventC mOnSetFileAttributesC;
        private CbFltCanFileBeDeletedEventC mOnCanFileBeDeletedC;
        private CbFltPostCanFileBeDeletedEventC mOnPostCanFileBeDeletedC;
        private CbFltRenameOrMoveFileEventC mOnRenameOrMoveFileC;
        private CbFltPostRenameOrMoveFileEventC mOnPostRenameOrMoveFileC;
        private CbFltReadFileEventC mOnReadFileC;
        private CbFltPostReadFileEventC mOnPostReadFileC;
        private CbFltWriteFileEventC mOnWriteFileC;
        private CbFltPostWriteFileEventC mOnPostWriteFileC;
        private CbFltEnumerateDirectoryEventC mOnEnumerateDirectoryC;
        private CbFltOpenFileEventC mOnOpenFileC;
        private CbFltPostOpenFileEventC mOnPostOpenFileC;
        private CbFltCloseFileEventC mOnCloseFileC;
        private CbFltSetFileSecurityEventC mOnSetFileSecurityC;
        private CbFltPostGetFileSizesEventC mOnPostGetFileSizesC;
        private CbFltCreateFileEventN mOnCreateFileN;
        private CbFltSetAllocationSizeEventN mOnSetAllocationSizeN;
        private CbFltSetEndOfFileEventN mOnSetEndOfFileN;
        private CbFltSetFileAttributesEventN mOnSetFileAttributesN;
        private CbFltCanFileBeDeletedEventN mOnCanFileBeDeletedN;
        private CbFltRenameOrMoveFileEventN mOnRenameOrMoveFileN;
        private CbFltReadFileEventN mOnReadFileN;
        private CbFltWriteFileEventN mOnWriteFileN;
        private CbFltEnumerateDirectoryEventN mOnEnumerateDirectoryN;
        private CbFltOpenFileEventN mOnOpenFileN;
        private CbFltCloseFileEventN mOnCloseFileN;
        private CbFltSetFileSecurityEventN mOnSetFileSecurityN;
        private CbFltGetFileSizesEventN mOnGetFileSizesN;
        private CbFltCloseEnumerationEvent mOnCloseEnumeration;
        private CbFltFilterAttachEvent mOnFilterAttach;
        private CbFltFilterDetachEvent mOnFilterDetach;
        private CbFltFilterAttachToFsVolumeEvent mOnFilterAttachToFsVolume;
        private CbFltFilterDetachFromFsVolumeEvent mOnFilterDetachFromFsVolume;
        private CbFltReparseFileNameEvent mOnReparseFileName;
        private CbFltReparseWithTagEvent mOnReparseWithTag;
        private CbFltUserFsRequestEventN mOnUserFsRequest;
        private CbFltDeleteVirtualFileEvent mOnDeleteVirtualFile;

        /// <summary>
        /// Guards calls that need a live filter id or VCB.
        /// </summary>
        protected void CheckActive()
        {
            if (mFilterActive == false)
                throw new ECBFltError("Filter is not active");
        }
        /// <summary>
        /// Guards settings that are fixed once attached; changing them while active throws instead
        /// of silently not taking effect.
        /// </summary>
        protected void CheckInactive()
        {
            if (mFilterActive == true)
                throw new ECBFltError("Filter is active");
        }
        /// <summary>
        /// This only reports the wrapper's active flag; it does not query the driver.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        private bool GetFilterPresent()
        {
            bool Result;
            Result = this.mFilterActive;
            return Result;
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public unsafe CallbackFilter()
        {
            // Initialize the properties of CallbackFilter
            this.mWriteBufferExtraSize = 0;
            // All bits set is the "no filter" sentinel; see mFilterId.
            this.mFilterId = unchecked((uint)(uint.MaxValue));
            this.mFilterActive = false;
            this.mSerializeCallbacks = false;
            this.mProcessCachedCallbacks = false;
            this.mProcessFailedRequests = false;
            // Names are converted to drive-letter form unless this is turned off before attaching.
            this.mResolveNtDeviceName = true;
            this.mVCB = IntPtr.Zero;
            this.mMinWorkerThreadCount = 0;
            this.mMaxWorkerThreadCount = 0;
            // 16 bytes holds a LIST_ENTRY of two pointers on 64-bit (and fits the 8-byte 32-bit
            // form). It must be initialized before use.
            this.mListHead = (_LIST_ENTRY*)(PlatformInvoke.@new(16));
            this.mTag = null;

            // Despite its name, this flag is set to true only when the whole body has completed.
            // The finally block disposes the base component only when the body threw.
            bool throwflag = false;
            try
            {
                // Initialize event handles to NULL
                this.mOnCreateFileC = ((CbFltCreateFileEventC)null);
                this.mOnPostCreateFileC = ((CbFltPostCreateFileEventC)null);
                this.mOnSetAllocationSizeC = ((CbFltSetAllocationSizeEventC)null);
                this.mOnSetEndOfFileC = ((CbFltSetEndOfFileEventC)null);
                this.mOnSetFileAttributesC = ((CbFltSetFileAttributesEventC)null);
                this.mOnCanFileBeDeletedC = ((CbFltCanFileBeDeletedEventC)null);
                this.mOnPostCanFileBeDeletedC = ((CbFltPostCanFileBeDeletedEventC)null);
                this.mOnRenameOrMoveFileC = ((CbFltRenameOrMoveFileEventC)null);
                this.mOnPostRenameOrMoveFileC = ((CbFltPostRenameOrMoveFileEventC)null);
                this.mOnReadFileC = ((CbFltReadFileEventC)null);
                this.mOnPostReadFileC = ((CbFltPostReadFileEventC)null);
                this.mOnWriteFileC = ((CbFltWriteFileEventC)null);
                this.mOnPostWriteFileC = ((CbFltPostWriteFileEventC)null);
                this.mOnEnumerateDirectoryC = ((CbFltEnumerateDirectoryEventC)null);
                this.mOnOpenFileC = ((CbFltOpenFileEventC)null);
                this.mOnPostOpenFileC = ((CbFltPostOpenFileEventC)null);
                this.mOnCloseFileC = ((CbFltCloseFileEventC)null);
                this.mOnSetFileSecurityC = ((CbFltSetFileSecurityEventC)null);
                this.mOnPostGetFileSizesC = ((CbFltPostGetFileSizesEventC)null);

                this.mOnCreateFileN = ((CbFltCreateFileEventN)null);
                this.mOnSetAllocationSizeN = ((CbFltSetAllocationSizeEventN)null);
                this.mOnSetEndOfFileN = ((CbFltSetEndOfFileEventN)null);
                this.mOnSetFileAttributesN = ((CbFltSetFileAttributesEventN)null);
                this.mOnCanFileBeDeletedN = ((CbFltCanFileBeDeletedEventN)null);
                this.mOnRenameOrMoveFileN = ((CbFltRenameOrMoveFileEventN)null);
                this.mOnReadFileN = ((CbFltReadFileEventN)null);
                this.mOnWriteFileN = ((CbFltWriteFileEventN)null);
                this.mOnEnumerateDirectoryN = ((CbFltEnumerateDirectoryEventN)null);
                this.mOnOpenFileN = ((CbFltOpenFileEventN)null);
                this.mOnCloseFileN = ((CbFltCloseFileEventN)null);
                this.mOnSetFileSecurityN = ((CbFltSetFileSecurityEventN)null);
                this.mOnGetFileSizesN = ((CbFltGetFileSizesEventN)null);

                this.mOnCloseEnumeration = ((CbFltCloseEnumerationEvent)null);
                this.mOnFilterAttach = ((CbFltFilterAttachEvent)null);
                this.mOnFilterDetach = ((CbFltFilterDetachEvent)null);
                this.mOnFilterAttachToFsVolume = ((CbFltFilterAttachToFsVolumeEvent)null);
                this.mOnFilterDetachFromFsVolume = ((CbFltFilterDetachFromFsVolumeEvent)null);
                this.mOnReparseFileName = ((CbFltReparseFileNameEvent)null);
                this.mOnReparseWithTag = ((CbFltReparseWithTagEvent)null);
                this.mOnUserFsRequest = ((CbFltUserFsRequestEventN)null);
                this.mOnDeleteVirtualFile = ((CbFltDeleteVirtualFileEvent)null);

                // Must run before any rule call, because both the cache add and remove functions
                // walk this list.
                PlatformInvoke.InitializeListHead(mListHead);
                throwflag = true;
            }
            finally
            {
                // Runs only when initialization threw before the flag was set, so a half-built
                // component is released before the exception propagates.
                if (!throwflag)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Order matters: native state is released first while the list head is still allocated,
        /// and the head memory is freed last.
        /// </summary>
        private unsafe void DisposeManaged()
        {
            // A second Dispose finds the head already freed and does nothing.
            if (mListHead == null)
                return;
            this.DisposeUnmanaged();
            // Frees the head only, via the HGlobal pair; it must not be touched afterwards.
            PlatformInvoke.delete(mListHead);
            mListHead = null;
        }

        /// <summary>
        /// Static, so one key is shared by every instance. It is read fresh on each licensed call,
        /// so a change applies from the next call on.
        /// </summary>
        static string mLicenseKey = string.Empty;
        /// <summary>
        /// Static/Shared method SetRegistrationKey.
        /// This method accepts your registration key. This class works only after registration.
        /// It takes one parameter only
        /// </summary>
        /// <param name="key">the key to be used in registering</param>
        public static void SetRegistrationKey(string key)
        {
            // accepts the registration key
            mLicenseKey = key;
        }

        /// <summary>
        /// Method DetachFilter, detaches the filter driver from the file system
        /// and doesn't wait for completion
        /// It takes no parameters.
        /// </summary>
        public void DetachFilter()
        {
            // Does not wait for running callbacks to finish.
            DetachFilterInternal(false);
        }
        /// <summary>
        /// With WaitForCompletion true, the call blocks until in-flight callbacks end. Calling it
        /// from inside a callback would wait on itself.
        /// </summary>
        public void DetachFilterEx([MarshalAs(UnmanagedType.U1)]bool WaitForCompletion)
        {
            DetachFilterInternal(WaitForCompletion);
        }

        /// <summary>
        /// Call to add a new Reparse File Name Rule. Works only for Product License
        /// This method creates a rule that can be used to reparse the path to a file.
        /// This example data shows the reparse rule that will reparse MD5.TXT and REAL.TXT
        /// ! MD5.TXT -work -> $r\WORK\REAL.SRC
        /// ! REAL.TXT -work -> $r\WORK\MD5.SRC
        /// There must be an access rule for all participating files in the original operation
        /// and reparsed operation classes.
        /// For example:
        /// Files created as a result of the original opeation must ALWAYS be added to both
        /// the AccessRules collection, and the ReparseFileNameRule collection
        /// Reparsed file opeations like open file, rename create etc, must also have an access
        /// rule.
        /// </summary>
        /// <param name="Mask">the mask for example "MD5.TXT"</param>
        /// <param name="ReparseMask">the reparse mask for example "$r\work\real.src"</param>
        /// <param name="ProductName">Name of the product using the rule or use empty for global rules</param>
        /// <returns>True or false depending on success</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddReparseFileNameRule(string Mask, string ReparseMask, string ProductName)
        {
            bool Result;
            unsafe
            {
                // It takes three parameters
                // * a mask
                // * a reparse mask
                // * and optionally a product name, which can be empty for general purpose rules
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* sMask = (char*)pMask;

                IntPtr pReparseMask = Marshal.StringToHGlobalUni(ReparseMask);
                char* sReparseMask = (char*)pReparseMask;

                IntPtr pProductName = Marshal.StringToHGlobalAnsi(ProductName);
                sbyte* sProductName = (sbyte*)pProductName;

                IntPtr strlicenseKey = Marshal.StringToHGlobalAnsi(mLicenseKey);
                sbyte* sLicenseKey = (sbyte*)strlicenseKey;

                // Any nonzero return counts as success here, unlike the default-rule methods,
                // which require exactly 1.
                Result = (0 != PlatformInvoke.CbFltAddReparsePointRule(sMask, sReparseMask, sProductName, sLicenseKey)) ? true : false;

                // All four buffers are freed right after the call, so the native side must have
                // copied anything it keeps.
                Marshal.FreeHGlobal((IntPtr)sMask);
                Marshal.FreeHGlobal((IntPtr)sReparseMask);
                Marshal.FreeHGlobal((IntPtr)sProductName);
                Marshal.FreeHGlobal((IntPtr)sLicenseKey);
            }
            return Result;
        }

        /// <summary>
        /// This method deletes an existing reparse rule
        /// </summary>
        /// <param name="Mask">The mask of the reparse rule we wish to delete.</param>
        /// <param name="ProductName">The product name which was used when the data was inserted</param>
        /// <returns>Success or failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteReparseFileNameRule(string Mask, string ProductName)
        {
            bool Result;
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* sMask = (char*)pMask;

                IntPtr pProductName = Marshal.StringToHGlobalAnsi(ProductName);
                sbyte* sProductName = (sbyte*)pProductName;
                IntPtr strlicenseKey = Marshal.StringToHGlobalAnsi(mLicenseKey);
                sbyte* sLicenseKey = (sbyte*)strlicenseKey;
                // Any nonzero return counts as success.
                Result = (0 != PlatformInvoke.CbFltDeleteReparsePoint(sMask, sProductName, sLicenseKey)) ? true : false;
                Marshal.FreeHGlobal((IntPtr)sMask);
                Marshal.FreeHGlobal((IntPtr)sProductName);
                Marshal.FreeHGlobal((IntPtr)sLicenseKey);
            }
            return Result;
        }

        /// <summary>
        /// This method deletes all reparse point rules for a particular product.
        /// </summary>
        /// <param name="ProductName">Name of the product to be deleted, can be empty for the global rules.</param>
        public void DeleteAllReparseFileNameRules(string ProductName)
        {
            unsafe
            {
                IntPtr pProductName = Marshal.StringToHGlobalAnsi(ProductName);
                sbyte* sProductName = (sbyte*)pProductName;
                IntPtr strlicenseKey = Marshal.StringToHGlobalAnsi(mLicenseKey);
                sbyte* sLicenseKey = (sbyte*)strlicenseKey;
                // The native call returns nothing, so this method cannot report failure.
                PlatformInvoke.CbFltDeleteAllReparsePoints(sProductName, sLicenseKey);
                Marshal.FreeHGlobal((IntPtr)sProductName);
                Marshal.FreeHGlobal((IntPtr)sLicenseKey);
            }
        }

        /// <summary>
        /// Adds an access rule to the internal rule matching system
        /// </summary>
        /// <param name="Mask">A mask to filter on</param>
        /// <param name="AccessFlag">a CbfltAccessFlags flag</param>
        /// <param name="ProductName">A name so other callback filters in the same chain do not use the same rules.
        /// leave blank to have the rule apply to all products.</param>
        /// <returns>Nonzero on success or zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddFilterDefaultRule(string Mask, CbFltAccessFlags AccessFlag, string ProductName)
        {
            bool Result;
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;

                IntPtr pProductName = Marshal.StringToHGlobalAnsi(ProductName);
                sbyte* sProductName = (sbyte*)pProductName;
                Result = false;
                // Success means a return of exactly 1; other nonzero values count as failure.
                Result = (1 == PlatformInvoke.CbFltAddDefaultRule(cMask, (uint)AccessFlag, sProductName)) ? true : false;

                Marshal.FreeHGlobal((IntPtr)cMask);
                Marshal.FreeHGlobal((IntPtr)sProductName);
            }
            return Result;
        }

        /// <summary>
        /// Deletes an access rule from the internal rule matching system
        /// </summary>
        /// <param name="Mask">A mask to filter on</param>
        /// <param name="AccessFlag">a CbfltAccessFlags flag</param>
        /// <param name="ProductName">A the name of the product to delete the rule from. Use an empty string for the default rules.</param>
        /// <returns>Nonzero on success or zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteFilterDefaultRule(string Mask, CbFltAccessFlags AccessFlag, string ProductName)
        {
            bool Result;
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;

                IntPtr pProductName = Marshal.StringToHGlobalAnsi(ProductName);
                sbyte* sProductName = (sbyte*)pProductName;
                Result = false;
                // As with the add, only a return of exactly 1 counts as success.
                Result = (1 == PlatformInvoke.CbFltDeleteDefaultRule(cMask, (uint)AccessFlag, sProductName)) ? true : false;
                Marshal.FreeHGlobal((IntPtr)cMask);
                Marshal.FreeHGlobal((IntPtr)sProductName);
            }
            return Result;
        }

        /// <summary>
        /// This returns the number of default rules for the product name specified.
        /// </summary>
        /// <param name="ProductName">The name of your product or empty for the default rules</param>
        /// <returns>The number of default rules</returns>
        public int GetFilterDefaultCount(string ProductName)
        {
            int Result;
            unsafe
            {
                IntPtr pProductName = Marshal.StringToHGlobalAnsi(ProductName);
                sbyte* sProductName = (sbyte*)pProductName;
                // The unsigned native count is cast to int; values above int.MaxValue would come
                // back negative.
                Result = (int)PlatformInvoke.CbFltGetDefaultRulesCount(sProductName);
                Marshal.FreeHGlobal((IntPtr)sProductName);
                return Result;
            }
        }

        /// <summary>
        /// This method disables access and callback rules for the named product.
        /// </summary>
        /// <param name="ProductName">Name of the product or empty for the default rules.</param>
        /// <returns>Nonzero on success or zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DisableDefaultRules(string ProductName)
        {
            bool Result;
            unsafe
            {
                IntPtr pProductName = Marshal.StringToHGlobalAnsi(ProductName);
                sbyte* sProductName = (sbyte*)pProductName;
                Result = false;
                // Only a return of exactly 1 counts as success.
                Result = (1 == PlatformInvoke.CbFltDisableDefaultRules(sProductName)) ? true : false;
                Marshal.FreeHGlobal((IntPtr)sProductName);
            }
            return Result;
        }

        /// <summary>
        /// Call to add access rules for the internal rule matching system
        /// You can add as many rules as you wish before attaching to the file system
        /// </summary>
        /// <param name="Mask">Mask to use to filter I/O requests, use wildcards "*" and "?" to widen and narrow your matches</param>
        /// <param name="AccessFlag">Type of I/O request to filter</param>
        /// <returns>True if successfull, False if not</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddFilterAccessRule(string Mask, CbFltAccessFlags AccessFlag)
        {
            // Marshal parameters
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;
                bool Result;
                // Add rule to callback filter
                if (mFilterActive == false)
                    // use cache when filter is inactive
                    Result = (0 != PlatformInvoke.CbFltAcceptRuleToCache(mListHead, cMask, null, (uint)AccessFlag, 0, 1)) ? true : false;
                else
                    // use DLL functions when active
                    Result = (0 != PlatformInvoke.CbFltAcceptRule(mFilterId, cMask, (uint)AccessFlag, 0)) ? true : false;

                // Release parameters
                Marshal.FreeHGlobal((IntPtr)cMask);

                // Return result of function
                return Result;
            }
        }

        /// <summary>
        /// The extended version of AddFilterAccessRule, supports the additional filtering
        /// of Extended Attribute Names.
        /// </summary>
        /// <param name="Mask">Mask to use to filter I/O requests, use wildcards "*" and "?" to widen and narrow your matches</param>
        /// <param name="EaName">Name of the extended attribute to be filtered.</param>
        /// <param name="AccessFlag">Type of I/O request to filter</param>
        /// <returns>True if successfull, False if not</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddFilterAccessRuleEx(string Mask, string EaName, CbFltAccessFlags AccessFlag)
        {
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;
                IntPtr pEaName = Marshal.StringToHGlobalAnsi(EaName);
                sbyte* cEaName = (sbyte*)pEaName;
                int Result = 0;
                // The cache path stores the rule without the EA name, so EaName only takes effect
                // on the live path.
                if (mFilterActive == false)
                    // use cache when filter is inactive
                    Result = PlatformInvoke.CbFltAcceptRuleToCache(mListHead, cMask, null, (uint)AccessFlag, 0, 1);
                else
                    Result = (cEaName == null) ? (int)PlatformInvoke.CbFltAcceptRule(mFilterId, cMask, (uint)AccessFlag, 0) : PlatformInvoke.CbFltAcceptRuleEx(mFilterId, 1, cMask, cEaName, (uint)AccessFlag, 0);
                // Release parameters
                Marshal.FreeHGlobal((IntPtr)cMask);
                Marshal.FreeHGlobal((IntPtr)cEaName);

                // Return result of function
                return Result != 0 ? true : false;
            }
        }

        /// <summary>
        /// Call to add callback rules for the internal rule matching system
        /// You can add as many rules as you wish before attaching to the file system
        /// </summary>
        /// <param name="Mask">Mask to use to filter I/O requests, use wildcards "*" and "?" to widen and narrow your matches</param>
        /// <param name="CallbackFlag">Callback Flags</param>
        /// <returns>True if success or False if failed</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddFilterCallbackRule(string Mask, CbFltCallbackFlags CallbackFlag)
        {
            // Marshal parameters
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;
                bool Result;
                // Add rule to callback filter
                if (mFilterActive == false)
                    // use cache when filter is inactive
                    Result = (0 != PlatformInvoke.CbFltAcceptRuleToCache(mListHead, cMask, null, 0, (uint)CallbackFlag, 1)) ? true : false;
                else
                {
                    // use DLL functions when active
                    // add post read/write if these are not already included.
                    if (this.OnPostReadFileC != ((CbFltPostReadFileEventC)null))
                        CallbackFlag |= CbFltCallbackFlags.PostReadCallback;

                    // For example, with OnPostWriteFileC set, WriteCallback (0x02) becomes
                    // 0x02|0x20 = 0x22.
                    if (this.OnPostWriteFileC != ((CbFltPostWriteFileEventC)null))
                        CallbackFlag |= CbFltCallbackFlags.PostWriteCallback;
                    Result = (0 != PlatformInvoke.CbFltAcceptRule(mFilterId, cMask, 0, (uint)CallbackFlag)) ? true : false;
                }
                // Release parameters
                Marshal.FreeHGlobal((IntPtr)cMask);

                // Return result of function
                return Result;
            }
        }

        /// <summary>
        /// Adds access rule to the CBFilter system.
        /// </summary>
        /// <param name="Mask">Mask to use to filter I/O requests, use wildcards "*" and "?" to widen and narrow your matches</param>
        /// <param name="EaName">Name of the extended attribute to be filtered.</param>
        /// <param name="CallbackFlag">Callback Flags</param>
        /// <returns>True if success or False if failed</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddFilterCallbackRuleEx(string Mask, string EaName, CbFltCallbackFlags CallbackFlag)
        {
            // Marshal parameters
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;
                IntPtr pEaName = Marshal.StringToHGlobalAnsi(EaName);
                sbyte* cEaName = (sbyte*)pEaName;
                int Result = 0;
                // Unlike AddFilterCallbackRule, the cache path here keeps cEaName with the rule.
                if (mFilterActive == false)
                    // use cache when filter is inactive
                    Result = PlatformInvoke.CbFltAcceptRuleToCache(mListHead, cMask, cEaName, 0, (uint)CallbackFlag, 1);
                else
                {
                    // use DLL functions when active
                    // add post read/write if these are not already included.
                    if (this.OnPostReadFileC != ((CbFltPostReadFileEventC)null))
                        CallbackFlag |= CbFltCallbackFlags.PostReadCallback;

                    if (this.OnPostWriteFileC != ((CbFltPostWriteFileEventC)null))
                        CallbackFlag |= CbFltCallbackFlags.PostWriteCallback;

                    // A null EA buffer falls back to the plain call; otherwise class 1 with the EA
                    // name.
                    Result = cEaName != null ? PlatformInvoke.CbFltAcceptRuleEx(mFilterId, 1, cMask, cEaName, 0, (uint)CallbackFlag) : (int)PlatformInvoke.CbFltAcceptRule(mFilterId, cMask, 0, (uint)CallbackFlag);
                }
                // Release parameters
                Marshal.FreeHGlobal((IntPtr)cMask);
                Marshal.FreeHGlobal((IntPtr)cEaName);

                // Return result of function
                return Result != 0 ? true : false;
            }
        }

        /// <summary>
        /// Deletes a filter rule
        /// </summary>
        /// <param name="Mask">The mask to delete</param>
        /// <param name="AccessFlag">access flag to delete</param>
        /// <param name="CallbackFlag">Callback Flags</param>
        /// <returns>Nonzero on successdull, zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteFilterRule(string Mask, CbFltAccessFlags AccessFlag, CbFltCallbackFlags CallbackFlag)
        {
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;
                bool result = true;
                // The live rule is removed only while active, but the cache copy is always
                // removed, so a later attach does not bring the rule back.
                if (mFilterActive)
                    result = (0 != PlatformInvoke.CbFltRemoveRuleByMask(mFilterId, 1, cMask, (uint)AccessFlag, (uint)CallbackFlag)) ? true : false;

                // The mask and both flags must match the stored rule exactly. The result of this
                // step is not reported.
                PlatformInvoke.CbFltRemoveRuleByMaskFromCache(mListHead, cMask, (uint)AccessFlag, (uint)CallbackFlag, 1);

                Marshal.FreeHGlobal((IntPtr)cMask);

                return result;
            }
        }

        /// <summary>
        /// This function retrieves filter rules from the rule list.
        /// </summary>
        /// <param name="Index">The onde-based index of the rule to retrieve</param>
        /// <param name="Mask">(Output) The mask that was input for the rule</param>
        /// <param name="EaName">(Output) for compatibility with extended rules</param>
        /// <param name="AccessFlags">(Output) the type of access affected by the rule</param>
        /// <param name="CallbackFlags">(Output) the callback flags for the rule</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetFilterRuleEx(int Index, out string Mask, out string EaName, out CbFltAccessFlags AccessFlags, out CbFltCallbackFlags CallbackFlags)
        {
            // Class 1 selects filter rules.
            bool result = GetFilterRuleExInt(Index, 1, out Mask, out EaName, out AccessFlags, out CallbackFlags);
            return result;
        }

        /// <summary>
        /// Delete all callback filter rules.
        /// </summary>
        /// <returns>Nonzero on success or zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteAllFilterRules()
        {
            unsafe
            {
                bool result = true;
                // Clears the live class-1 rules if active, then always the cached ones. The return
                // value reflects only the live step.
                if (mFilterActive)
                    result = (0 != PlatformInvoke.CbFltDeclineAllRules(mFilterId, 1)) ? true : false;

                PlatformInvoke.CbFltDeclineAllRulesFromCache(mListHead, 1);
                return result;
            }
        }

        /// <summary>
        /// Adds a pass through access rule to the rule matching system.
        /// </summary>
        /// <param name="Mask">The mask to use for routing callback through</param>
        /// <param name="AccessFlag">Access flags to use for routing</param>
        /// <returns>Nonzero on success or zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddPassThroughAccessRule(string Mask, CbFltAccessFlags AccessFlag)
        {
            // Marshal parameters
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;
                bool Result = false;

                // Class 2 marks pass-through rules, kept apart from the filter rules of class 1.
                if (mFilterActive == false)
                    // use cache when filter is inactive
                    Result = (0 != PlatformInvoke.CbFltAcceptRuleToCache(mListHead, cMask, null, (uint)AccessFlag, 0, 2)) ? true : false;
                else
                    Result = (0 != PlatformInvoke.CbFltAcceptRuleEx(mFilterId, 2, cMask, null, (uint)AccessFlag, 0)) ? true : false;

                Marshal.FreeHGlobal((IntPtr)cMask);

                return Result;
            }
        }
        /// <summary>
        /// Adds a pass through access rule to the rule matching system - supports EAs
        /// </summary>
        /// <param name="Mask">The mask to use for routing callback through</param>
        /// <param name="EaName">The name of an extended attribute to be subject to this rule</param>
        /// <param name="AccessFlag">Access flags to use for routing</param>
        /// <returns>Nonzero on success or zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddPassThroughAccessRuleEx(string Mask, string EaName, CbFltAccessFlags AccessFlag)
        {
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;
                IntPtr pEaName = Marshal.StringToHGlobalAnsi(EaName);
                sbyte* cEaName = (sbyte*)pEaName;
                int Result = 0;
                // The cache path drops EaName, so it takes effect only when added while active.
                if (mFilterActive == false)
                    // use cache when filter is inactive
                    Result = PlatformInvoke.CbFltAcceptRuleToCache(mListHead, cMask, null, (uint)AccessFlag, 0, 2);
                else
                    Result = PlatformInvoke.CbFltAcceptRuleEx(mFilterId, 2, cMask, cEaName, (uint)AccessFlag, 0);
                Marshal.FreeHGlobal((IntPtr)cMask);
                Marshal.FreeHGlobal((IntPtr)cEaName);
                return Result != 0 ? true : false;
            }
        }

        /// <summary>
        /// Adds a passthrough callback rule to the rule matching sytem.
        /// </summary>
        /// <param name="Mask">The mask to use for the rule</param>
        /// <param name="CallbackFlag">the flags to pass through untouched if mask matches</param>
        /// <returns>Nonzero on success or zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddPassThroughCallbackRule(string Mask, CbFltCallbackFlags CallbackFlag)
        {
            // Marshal parameters
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;
                bool Result = false;
                // Cached pass-through callback rules keep their flags exactly as given.
                if (mFilterActive == false)
                    // use cache when filter is inactive
                    Result = (0 != PlatformInvoke.CbFltAcceptRuleToCache(mListHead, cMask, null, 0, (uint)CallbackFlag, 2)) ? true : false;
                else
                {
                    // use DLL functions when active
                    // add post read/write if these are not already included.
                    if (this.OnPostReadFileC != ((CbFltPostReadFileEventC)null))
                        CallbackFlag |= CbFltCallbackFlags.PostReadCallback;

                    if (this.OnPostWriteFileC != ((CbFltPostWriteFileEventC)null))
                        CallbackFlag |= CbFltCallbackFlags.PostWriteCallback;
                    Result = (0 != PlatformInvoke.CbFltAcceptRuleEx(mFilterId, 2, cMask, null, 0, (uint)CallbackFlag)) ? true : false;
                }
                Marshal.FreeHGlobal((IntPtr)cMask);

                return Result;
            }
        }
        /// <summary>
        /// The EA-aware form of AddPassThroughCallbackRule; the cache path keeps cEaName here.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddPassThroughCallbackRuleEx(string Mask, string EaName, CbFltCallbackFlags CallbackFlag)
        {
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;
                IntPtr pEaName = Marshal.StringToHGlobalAnsi(EaName);
                sbyte* cEaName = (sbyte*)pEaName;
                int Result = 0;
                if (mFilterActive == false)
                    // use cache when filter is inactive
                    Result = PlatformInvoke.CbFltAcceptRuleToCache(mListHead, cMask, cEaName, 0, (uint)CallbackFlag, 2);
                else
                {
                    // use DLL functions when active
                    // add post read/write if these are not already included.
                    if (this.OnPostReadFileC != ((CbFltPostReadFileEventC)null))
                        CallbackFlag |= CbFltCallbackFlags.PostReadCallback;

                    if (this.OnPostWriteFileC != ((CbFltPostWriteFileEventC)null))
                        CallbackFlag |= CbFltCallbackFlags.PostWriteCallback;
                    Result = PlatformInvoke.CbFltAcceptRuleEx(mFilterId, 2, cMask, cEaName, 0, (uint)CallbackFlag);
                }
                Marshal.FreeHGlobal((IntPtr)cMask);
                Marshal.FreeHGlobal((IntPtr)cEaName);
                return Result != 0 ? true : false;
            }
        }

        /// <summary>
        /// Deletes a pass through rule.
        /// </summary>
        /// <param name="Mask">The mask to be deletes</param>
        /// <param name="AccessFlag">The access flag to be deleted</param>
        /// <param name="CallbackFlag">The callback flag to be delete</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeletePassThroughRule(string Mask, CbFltAccessFlags AccessFlag, CbFltCallbackFlags CallbackFlag)
        {
            unsafe
            {
                IntPtr pMask = Marshal.StringToHGlobalUni(Mask);
                char* cMask = (char*)pMask;
                bool result = true;
                // Same cache and live order as DeleteFilterRule, but for class 2.
                if (mFilterActive)
                    result = (0 != PlatformInvoke.CbFltRemoveRuleByMask(mFilterId, 2, cMask, (uint)AccessFlag, (uint)CallbackFlag)) ? true : false;
                PlatformInvoke.CbFltRemoveRuleByMaskFromCache(mListHead, cMask, (uint)AccessFlag, (uint)CallbackFlag, 2);
                Marshal.FreeHGlobal((IntPtr)cMask);
                return result;
            }
        }

        /// <summary>
        /// This function retrieves filter rules from the rule list.
        /// </summary>
        /// <param name="Index">The onde-based index of the rule to retrieve</param>
        /// <param name="Mask">(Output) The mask that was input for the rule</param>
        /// <param name="AccessFlag">(Output) the type of access affected by the rule</param>
        /// <param name="CallbackFlag">(Output) the callback flags for the rule</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetPassThroughRule(int Index, out string Mask, out CbFltAccessFlags AccessFlag, out CbFltCallbackFlags CallbackFlag)
        {
            bool result;
            // The EA name is read and then discarded, since this overload does not return it.
            string EaName = null;
            EaName = string.Empty;
            result = GetFilterRuleExInt(Index, 2, out Mask, out EaName, out AccessFlag, out CallbackFlag);
            return result;
        }

        /// <summary>
        /// This function retrieves filter rules from the rule list.
        /// </summary>
        /// <param name="Index">The onde-based index of the rule to retrieve</param>
        /// <param name="Mask">(Output) The mask that was input for the rule</param>
        /// <param name="EaName">(Output) for compatibility with extended rules</param>
        /// <param name="AccessFlags">(Output) the type of access affected by the rule</param>
        /// <param name="CallbackFlags">(Output) the callback flags for the rule</param>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GetPassThroughRuleEx(int Index, out string Mask, out string EaName, out CbFltAccessFlags AccessFlags, out CbFltCallbackFlags CallbackFlags)
        {
            // Class 2 selects pass-through rules.
            bool result = GetFilterRuleExInt(Index, 2, out Mask, out EaName, out AccessFlags, out CallbackFlags);
            return result;
        }

        /// <summary>
        /// Deletes all pass through rules.
        /// </summary>
        /// <returns>Nonzero on success or zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool DeleteAllPassThroughRules()
        {
            unsafe
            {
                bool result = true;
                // The result reflects only the live step; the cache is cleared in any case.
                if (mFilterActive)
                    result = (0 != PlatformInvoke.CbFltDeclineAllRules(mFilterId, 2)) ? true : false;
                PlatformInvoke.CbFltDeclineAllRulesFromCache(mListHead, 2);
                return result;
            }
        }

        /// <summary>
        /// Gets the originator token for when you are inside a callback.
        /// </summary>
        /// <returns>The originator token</returns>
        public unsafe IntPtr GetOriginatorToken()
        {
            IntPtr result;
            // Relies on the VCB property having been set, usually from inside a callback. There is
            // no active check here.
            CBFLT_VCB* cvcb = (CBFLT_VCB*)mVCB.ToPointer();
            result = new IntPtr(PlatformInvoke.CbFltGetOriginatorToken(cvcb));
            return result;
        }

        /// <summary>
        /// This method resets the timeout in the current callback.
        /// Use it for longrunning calculations which cannot easily be split up
        /// into multiple or chained callback.
        /// It resets the Minifilter timeout preventing Windows shutting down the this minifilter
        /// with "This may break file systems post-boot as some mandated IO requests are failed"
        /// </summary>
        /// <param name="Timeout">Amount of time in MS to reset the timeout by</param>
        /// <returns>True for success or False for failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool ResetTimeout(uint Timeout)
        {
            // Throws if inactive; the VCB must also belong to the current callback.
            CheckActive();

            bool result;
            CBFLT_VCB* cvcb = (CBFLT_VCB*)mVCB.ToPointer();
            result = (0 != PlatformInvoke.CbFltResetTimeout(cvcb, Timeout)) ? true : false;
            return result;
        }

        /// <summary>
        /// Call this method to create a non-CBFlt opened file handle, Useful in callback functions.
        /// This function creates a regular win32 file handle so that you can bypass
        /// the callback function operations.
        /// </summary>
        /// <param name="FileName">Name of file to open</param>
        public unsafe Microsoft.Win32.SafeHandles.SafeFileHandle CreateNonCbFile(string FileName, uint DesiredAccess, uint CreationDisposition, uint FlagsAndAttributes)
        {
            Microsoft.Win32.SafeHandles.SafeFileHandle result = null;
            unsafe
            {
                IntPtr pFileName = Marshal.StringToHGlobalUni(FileName);
                char* cFileName = (char*)pFileName;
                // Passed in the native FileAttributes position with the value 0.
                byte Watch = 0;
                IntPtr strlicenseKey = Marshal.StringToHGlobalAnsi(mLicenseKey);
                sbyte* sLicenseKey = (sbyte*)strlicenseKey;
                // The SafeFileHandle owns the raw handle and closes it when disposed. Callers
                // should check IsInvalid, because the raw result is wrapped without inspection.
                result = new Microsoft.Win32.SafeHandles.SafeFileHandle(new IntPtr(PlatformInvoke.CbFltCreateNonCbFile(cFileName, Watch, DesiredAccess, CreationDisposition, FlagsAndAttributes, sLicenseKey)), true);
                Marshal.FreeHGlobal((IntPtr)cFileName);
                Marshal.FreeHGlobal((IntPtr)sLicenseKey);
            }
            return result;
        }

        /// <summary>
        /// Call this method to create a non-CBFlt opened file handle, Useful in callback functions.
        /// This function creates a regular win32 file handle so that you can bypass
        /// the callback function operations.
        /// </summary>
        /// <param name="FileName">Name of file to open</param>
        public unsafe Microsoft.Win32.SafeHandles.SafeFileHandle OpenFile(string FileName)
        {
            Microsoft.Win32.SafeHandles.SafeFileHandle result = null;
            unsafe
            {
                IntPtr pFileName = Marshal.StringToHGlobalUni(FileName);
                char* cFileName = (char*)pFileName;
                IntPtr strlicenseKey = Marshal.StringToHGlobalAnsi(mLicenseKey);
                sbyte* sLicenseKey = (sbyte*)strlicenseKey;
                // Owned by the returned SafeFileHandle; check IsInvalid before use.
                result = new Microsoft.Win32.SafeHandles.SafeFileHandle(new IntPtr(PlatformInvoke.CbFltOpenFileHandle(cFileName, sLicenseKey)), true);
                Marshal.FreeHGlobal((IntPtr)cFileName);
                Marshal.FreeHGlobal((IntPtr)sLicenseKey);
            }
            return result;
        }

        /// <summary>
        /// This method creates a virtual file which uses CbFlt callback functionality to back it.
        /// <para>
        /// Here you define your own callback handlers which set up a mapping between this virtual file
        /// and some data of your own.
        /// </para>
        /// </summary>
        /// <param name="FileName">Name of the file to create</param>
        /// <param name="DesiredAccess">Win32 Create Virtual File Requested Access</param>
        /// <param name="ShareMode">Win32 Create Virtual File ShareMode</param>
        /// <param name="SecurityAttributes">Win32 Create Virtual File SecurityAttributes</param>
        /// <param name="CreationDisposition">Win32 Create Virtual File Creation Disposition </param>
        /// <param name="FlagsAndAttributes">Win32 Create Virtual File FlagsAndAttributes</param>
        /// <param name="TemplateFile">Win32 Create Virtual File Handle of the Template file</param>
        /// <returns>A handle to the requested file</returns>
        public unsafe Microsoft.Win32.SafeHandles.SafeFileHandle CreateVirtualFile(string FileName,
                uint DesiredAccess, uint ShareMode, IntPtr SecurityAttributes, uint CreationDisposition,
                uint FlagsAndAttributes, IntPtr TemplateFile)
        {
            // Needs mFilterId, which is valid only while active.
            CheckActive();

            Microsoft.Win32.SafeHandles.SafeFileHandle result;
            unsafe
            {
                IntPtr pFileName = Marshal.StringToHGlobalUni(FileName);
                char* cFileName = (char*)pFileName;
                IntPtr strlicenseKey = Marshal.StringToHGlobalAnsi(mLicenseKey);
                sbyte* sLicenseKey = (sbyte*)strlicenseKey;
                // IntPtr.Zero becomes a null pointer, which the Win32-style parameters accept.
                var useTemplateFile = TemplateFile.ToPointer();
                var useSecurityAttributes = SecurityAttributes.ToPointer();
                IntPtr hWin32Handle = new IntPtr(PlatformInvoke.CbFltCreateVirtualFile(mFilterId, cFileName, DesiredAccess, ShareMode, (Win32PInvoke._SECURITY_ATTRIBUTES*)useSecurityAttributes, CreationDisposition, FlagsAndAttributes, useTemplateFile, sLicenseKey));

                Marshal.FreeHGlobal((IntPtr)cFileName);
                Marshal.FreeHGlobal((IntPtr)sLicenseKey);
                // The handle is wrapped only after the name and key buffers have been freed; the
                // returned SafeFileHandle closes it.
                result = new Microsoft.Win32.SafeHandles.SafeFileHandle(hWin32Handle, true);
            }
            return result;
        }

        /// <summary>
        /// Method AddBytesToWriteBuffer, adds extra bytes to the callback write buffer
        /// takes the number of bytes to be added.
        /// </summary>
        /// <param name="WriteBufferExtraBytes">Number of bytes to extend the buffer by</param>
        /// <returns>Nonzero on success or zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool AddBytesToWriteBuffer(ushort WriteBufferExtraBytes)
        {
            int Result = 1;
            // While inactive, the call only records the value and reports success, so the result
            // says nothing about whether the driver will accept it.
            if (Active == false)
                mWriteBufferExtraSize = WriteBufferExtraBytes;
            else
                Result = PlatformInvoke.CbFltExtendWriteBufferLength(mFilterId, WriteBufferExtraBytes);
            // Only a return of exactly 1 counts as success.
            return Result == 1 ? true : false;
        }

        /// <summary>
        /// Method <seealso cref="FlushNotificationQueue()">FlushNotificationQueue</seealso> waits until any filter messages
        /// have been processed and returns once complete.
        /// </summary>
        /// <returns>Nonzero on success or zero on failure</returns>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool FlushNotificationQueue()
        {
            // Throws if inactive, since there is no queue without a filter id.
            CheckActive();
            bool result = (0 != PlatformInvoke.CbFltWaitForNotificationQueueComplete(mFilterId)) ? true : false;
            return result;
        }

        /// <summary>
        /// Helper method to translate from NTStatus to Win32Error
        /// </summary>
        /// <param name="Status">Status code to convert</param>
        public static uint NtStatusToWin32Error(int Status)
        {
            // Static; works with no filter attached.
            uint result = PlatformInvoke.CbFltGetWin32ErrorFromNtStatus(Status);
            return result;
        }

        /// <summary>
        /// Read and written on the driver each time; throws while inactive.
        /// </summary>
        public bool FlushFilesOnClose
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                CheckActive();
                bool Result;
                // Any nonzero return counts as true.
                Result = (0 != PlatformInvoke.CbFltIsFlushFilesOnClose(mFilterId)) ? true : false;
                return Result;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                CheckActive();
                PlatformInvoke.CbFltFlushFilesOnClose(mFilterId, (value) ? 1 : 0);
            }
        }

        /// <summary>
        /// Backed by the driver's section-close-on-open setting.
        /// </summary>
        public bool FlushFilesOnOpen
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                CheckActive();
                bool Result;
                // Only a return of exactly 1 counts as true.
                Result = (1 == PlatformInvoke.CbFltIsForceSectionCloseOnFileOpen(mFilterId)) ? true : false;
                return Result;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                CheckActive();
                PlatformInvoke.CbFltForceSectionCloseOnFileOpen(mFilterId, (value) ? 1 : 0);
            }
        }

        /// <summary>
        /// Controls whether this process's own I/O is filtered; throws while inactive.
        /// </summary>
        public bool OwnProcessFiltered
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                CheckActive();
                bool Result;
                Result = (1 == PlatformInvoke.CbFltIsOwnProcessFiltered(mFilterId)) ? true : false;
                return Result;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                CheckActive();
                PlatformInvoke.CbFltSetOwnProcessFiltered(mFilterId, (value) ? 1 : 0);
            }
        }

        /// <summary>
        /// By default as CBFltPreCreate runs, files are not opened to program level code yet and hence can't be read or writtem yet.
        /// However, for the VPN class of applications (which may want to basically route reads to a network server
        /// and return the proper contents) this does impose some issues if we want to change the context of the file before the open
        /// returns to the app (the start of the open chain).
        /// 
        /// For this reason, CBFlt 2.5+ supports the ability to read and write to your file within this precreatecallback. 
        /// This is implemented through the ability to open callback created files. They are non shared by the system
        /// and so are not otherwise accessible to any other process. Reading and writing to theses file handles is not filtered
        /// by CBFlt and so this gives you complete control over the actual I/O that is the snapshot.
        /// </summary>
        public bool ReadWriteFileInPreCreatePath
        {
            // Live driver setting; throws while inactive.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                CheckActive();
                bool Result;
                Result = (0 != PlatformInvoke.CbFltIsReadWriteFileInPreCreateCallback(mFilterId)) ? true : false;
                return Result;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                CheckActive();
                PlatformInvoke.CbFltReadWriteFileInPreCreateCallback(mFilterId, (value) ? 1 : 0);
            }
        }

        /// <summary>
        /// Method Active, returns true if the driver is active.
        /// </summary>
        public bool Active
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                // Goes through GetActive rather than reading mFilterActive directly.
                bool Result = GetActive();
                return Result;
            }
        }

        /// <summary>
        /// Property FilterPresent, returns True if the callback filter driver is
        /// present.
        /// </summary>
        public bool FilterPresent
        {
            // Returns the same active flag as GetFilterPresent; it does not probe the driver.
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool Result = GetFilterPresent();
                return Result;
            }
        }

        /// <summary>
        /// Property SerializeCallbacks,
        /// Boolean property that will have the CBFlt worker threads
        /// service all requests sequentially (one thread). Use this
        /// when callback servicing must be serial. 
        /// </summary>
        public bool SerializeCallbacks
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool Result;
                Result = this.mSerializeCallbacks;
                return Result;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Fixed once attached; throws while active.
                CheckInactive();
                if (value)
                {
                    // One worker thread, minimum and maximum, gives serial callback handling.
                    this.mMaxWorkerThreadCount = 1;
                    this.mMinWorkerThreadCount = 1;
                }
                else
                {
                    // Turning it off returns both counts to 0, the system default, and overwrites
                    // any values set directly.
                    this.mMaxWorkerThreadCount = 0;
                    this.mMinWorkerThreadCount = 0;
                }
                this.mSerializeCallbacks = value;
            }
        }

        /// <summary>
        /// Property VCB, used by GetOriginatorToken and ResetTimeout.
        /// </summary>
        public IntPtr VCB
        {
            // Write-only. It feeds GetOriginatorToken and ResetTimeout, so set it before calling
            // either.
            set
            {
                this.mVCB = value;
            }
        }

        // CBFlt specific properties not in the CBFlt interface
        object mTag;

        /// <summary>
        /// Property Tag, available so programmer may associate
        /// programmer defined data with the callback filter.
        /// </summary>
        public object Tag
        {
            // Never read by the component itself.
            get
            {
                object result;
                result = this.mTag;
                return result;
            }
            set
            {
                this.mTag = value;
            }
        }

        /// <summary>
        /// Property MinWorkerThreadCount,
        /// used to set minimum number of worker
        /// threads can only be set when driver is inactive.
        /// Defaults to 0, system sets to this value.
        /// You can set it to 1 to serialize your calls.
        /// If you have a need to synchronize calls.
        /// </summary>
        public uint MinWorkerThreadCount
        {
            // Write-only and fixed once active. A later SerializeCallbacks set overwrites it.
            set
            {
                CheckInactive();
                this.mMinWorkerThreadCount = value;
            }
        }

        /// <summary>
        /// Property MaxWorkerThreadCount,
        /// Holds the current worker thread ceiling
        /// used to set maximum number of worker
        /// threads can only be set when driver is inactive.
        /// Default = 0 system determines
        /// Set to 1 if you need to synchornize calls
        /// "SerializeCallbacks".
        /// </summary>
        public uint MaxWorkerThreadCount
        {
            // Write-only and fixed once active. A later SerializeCallbacks set overwrites it.
            set
            {
                CheckInactive();
                this.mMaxWorkerThreadCount = value;
            }
        }

        /// <summary>
        /// Property ResolveNtDeviceName, when true the
        /// CBFlt3's fully qualified object style file names
        /// are converted for you.
        /// </summary>
        public bool ResolveNtDeviceNameToDriveLetter
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool Result;
                Result = mResolveNtDeviceName;
                return Result;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Fixed once attached.
                CheckInactive();
                mResolveNtDeviceName = value;
            }
        }

        /// <summary>
        /// Property ProcessCachedReadWriteCallbacks,
        /// when true you get callbacks made for I/O, reads
        /// and writes, which are satisfied from cache.
        /// </summary>
        public bool ProcessCachedReadWriteCallbacks
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool Result;
                Result = mProcessCachedCallbacks;
                return Result;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // Fixed once attached.
                CheckInactive();
                mProcessCachedCallbacks = value;
            }
        }

        /// <summary>
        /// Property <seealso cref="ProcessFailedRequests">ProcessFailedRequests</seealso>  if true you get callbacks for operations
        /// which would otherwise fail, ie: opens of non existent files or files
        /// which are not accessible to the requester.
        /// </summary>
        public bool ProcessFailedRequests
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                bool Result;
                Result = mProcessFailedRequests;
                return Result;
            }
            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                // The only flag here that may change while active: it is pushed to the driver at
                // once and also stored for the next attach.
                if (Active)
                    PlatformInvoke.CbFltProcessFailedRequests(mFilterId, (value) ? 1 : 0);
                mProcessFailedRequests = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnFilterAttach, invoked just after the filter has become
        /// attached to the file system.
        /// </summary>
        public CbFltFilterAttachEvent OnFilterAttach
        {
            get
            {
                CbFltFilterAttachEvent Result;
                Result = mOnFilterAttach;
                return Result;
            }
            set
            {
                // Handlers are fixed while active; assigning one then throws.
                CheckInactive();
                mOnFilterAttach = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnFilterDetach, invoked just after the filter has detached
        /// from the file system.
        /// </summary>
        public CbFltFilterDetachEvent OnFilterDetach
        {
            get
            {
                CbFltFilterDetachEvent Result;
                Result = mOnFilterDetach;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnFilterDetach = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnFilterAttachToFsVolume,
        /// Invoked when the callback driver has successfully attached to a volume
        /// to filter. This would occur once when the file system volume is mounted.
        /// </summary>
        public CbFltFilterAttachToFsVolumeEvent OnFilterAttachToFsVolume
        {
            get
            {
                CbFltFilterAttachToFsVolumeEvent Result;
                Result = mOnFilterAttachToFsVolume;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnFilterAttachToFsVolume = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnFilterDetachFromFsVolume,
        /// Invoked when a filesystem volume has been successfully detached.
        /// </summary>
        public CbFltFilterDetachFromFsVolumeEvent OnFilterDetachFromFsVolume
        {
            get
            {
                CbFltFilterDetachFromFsVolumeEvent Result;
                Result = mOnFilterDetachFromFsVolume;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnFilterDetachFromFsVolume = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnCreateFileC,
        /// Invoked when Create File request arrives, see o.k. to
        /// create file for parameter information..
        /// </summary>
        public CbFltCreateFileEventC OnCreateFileC
        {
            get
            {
                CbFltCreateFileEventC Result;
                Result = mOnCreateFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnCreateFileC = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnPostCreateFileC,
        /// Invoked when Create File request arrives, see o.k. to
        /// create file for parameter information..
        /// </summary>

        public CbFltPostCreateFileEventC OnPostCreateFileC
        {
            get
            {
                CbFltPostCreateFileEventC Result;
                Result = mOnPostCreateFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnPostCreateFileC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnCreateFileN,
        /// Invoked when Create File request arrives, see o.k. to
        /// create file for parameter information..
        /// </summary>
        public CbFltCreateFileEventN OnCreateFileN
        {
            get
            {
                CbFltCreateFileEventN Result;
                Result = mOnCreateFileN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnCreateFileN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnSetAllocationSizeC,
        /// Creates an allocation of bytes of size AccessId.AllocationSize
        /// at the beginning of the file.
        /// </summary>
        public CbFltSetAllocationSizeEventC OnSetAllocationSizeC
        {
            get
            {
                CbFltSetAllocationSizeEventC Result;
                Result = mOnSetAllocationSizeC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnSetAllocationSizeC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnSetAllocationSizeN,
        /// Creates an allocation of bytes of size AccessId.AllocationSize
        /// at the beginning of the file.
        /// </summary>
        public CbFltSetAllocationSizeEventN OnSetAllocationSizeN
        {
            get
            {
                CbFltSetAllocationSizeEventN Result;
                Result = mOnSetAllocationSizeN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnSetAllocationSizeN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnSetEndOfFileC,
        /// Sets the files end of file marker.
        /// </summary>
        public CbFltSetEndOfFileEventC OnSetEndOfFileC
        {
            get
            {
                CbFltSetEndOfFileEventC Result;
                Result = mOnSetEndOfFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnSetEndOfFileC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnSetEndOfFileN,
        /// Sets the files end of file marker.
        /// </summary>
        public CbFltSetEndOfFileEventN OnSetEndOfFileN
        {
            get
            {
                CbFltSetEndOfFileEventN Result;
                Result = mOnSetEndOfFileN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnSetEndOfFileN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnSetFileAttributesC,
        /// Sets the files attributes. The file system is
        /// allowed to filter some of these flags.
        /// </summary>
        public CbFltSetFileAttributesEventC OnSetFileAttributesC
        {
            get
            {
                CbFltSetFileAttributesEventC Result;
                Result = mOnSetFileAttributesC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnSetFileAttributesC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnSetFileAttributesN,
        /// Sets the files attributes. The file system is
        /// allowed to filter some of these flags.
        /// </summary>
        public CbFltSetFileAttributesEventN OnSetFileAttributesN
        {
            get
            {
                CbFltSetFileAttributesEventN Result;
                Result = mOnSetFileAttributesN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnSetFileAttributesN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnPostGetFileSizesC,
        /// called post get file sizes and is used to inject filter defined
        /// file end and file allocation sizes. this is not a pre-op since CBFlt
        /// control how this information is set.
        /// </summary>
        public CbFltPostGetFileSizesEventC OnPostGetFileSizesC
        {
            get
            {
                CbFltPostGetFileSizesEventC Result;
                Result = mOnPostGetFileSizesC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnPostGetFileSizesC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnGetFileSizesN,
        /// called post get file sizes and is used to inject filter defined
        /// file end and file allocation sizes. this is not a pre-op since CBFlt
        /// control how this information is set.
        /// </summary>
        public CbFltGetFileSizesEventN OnGetFileSizesN
        {
            get
            {
                CbFltGetFileSizesEventN Result;
                Result = mOnGetFileSizesN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnGetFileSizesN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnCanFileBeDeletedC,
        /// called before a file is deleted to determine if the file
        /// can be deleted.
        /// </summary>
        public CbFltCanFileBeDeletedEventC OnCanFileBeDeletedC
        {
            get
            {
                CbFltCanFileBeDeletedEventC Result;
                Result = mOnCanFileBeDeletedC;
                return Result;
            }
            // This setter, like the one for OnPostCanFileBeDeletedC, has no CheckInactive call.
            set
            {
                mOnCanFileBeDeletedC = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnPostCanFileBeDeletedC,
        /// called post can file be deleted to allow the filter the opportunity
        /// to disallow deletion if required.
        /// Note: Be restrictive here, this is so you can get files like log files
        /// you may need later - be restrictive so backups don't kill your logging
        /// capability.
        /// </summary>
        public CbFltPostCanFileBeDeletedEventC OnPostCanFileBeDeletedC
        {
            get
            {
                CbFltPostCanFileBeDeletedEventC Result;
                Result = mOnPostCanFileBeDeletedC;
                return Result;
            }
            set
            {
                mOnPostCanFileBeDeletedC = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnCanFileBeDeletedN,
        /// called before a file is deleted to determine if the file
        /// can be deleted.
        /// </summary>
        public CbFltCanFileBeDeletedEventN OnCanFileBeDeletedN
        {
            get
            {
                CbFltCanFileBeDeletedEventN Result;
                Result = mOnCanFileBeDeletedN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnCanFileBeDeletedN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnRenameOrMoveFileC,
        /// called when a file is about to be renamed or moved.
        /// </summary>
        public CbFltRenameOrMoveFileEventC OnRenameOrMoveFileC
        {
            get
            {
                CbFltRenameOrMoveFileEventC Result;
                Result = mOnRenameOrMoveFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnRenameOrMoveFileC = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnPostRenameOrMoveFileC
        /// called post rename_or_move, rename_or_move_ex
        /// </summary>
        public CbFltPostRenameOrMoveFileEventC OnPostRenameOrMoveFileC
        {
            get
            {
                CbFltPostRenameOrMoveFileEventC Result;
                Result = mOnPostRenameOrMoveFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnPostRenameOrMoveFileC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnRenameOrMoveFileN,
        /// called when a file is about to be renamed or moved.
        /// </summary>
        public CbFltRenameOrMoveFileEventN OnRenameOrMoveFileN
        {
            get
            {
                CbFltRenameOrMoveFileEventN Result;
                Result = mOnRenameOrMoveFileN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnRenameOrMoveFileN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnReadFileC,
        /// Called before a non-cached read is carried out
        /// so that you may modify the contents of the
        /// read before the request is carried out.
        /// </summary>
        public CbFltReadFileEventC OnReadFileC
        {
            get
            {
                CbFltReadFileEventC Result;
                Result = mOnReadFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnReadFileC = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnPostReadFileC,
        /// Called after a read operation to allow the data
        /// read to be manipulated.
        /// </summary>
        public CbFltPostReadFileEventC OnPostReadFileC
        {
            get
            {
                CbFltPostReadFileEventC Result;
                Result = mOnPostReadFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnPostReadFileC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnReadFileN,
        /// Called before a non-cached read is carried out
        /// so that you may modify the contents of the
        /// read before the request is carried out.
        /// </summary>
        public CbFltReadFileEventN OnReadFileN
        {
            get
            {
                CbFltReadFileEventN Result;
                Result = mOnReadFileN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnReadFileN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnWriteFileC,
        /// Called before a write is committed to your file.
        /// </summary>
        public CbFltWriteFileEventC OnWriteFileC
        {
            get
            {
                CbFltWriteFileEventC Result;
                Result = mOnWriteFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnWriteFileC = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnPostWriteFileC,
        /// Called post write operation.
        /// </summary>
        public CbFltPostWriteFileEventC OnPostWriteFileC
        {
            get
            {
                CbFltPostWriteFileEventC Result;
                Result = mOnPostWriteFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnPostWriteFileC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnWriteFileN,
        /// Called before a write is committed to your file.
        /// </summary>
        public CbFltWriteFileEventN OnWriteFileN
        {
            get
            {
                CbFltWriteFileEventN Result;
                Result = mOnWriteFileN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnWriteFileN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnEnumerateDirectoryC,
        /// called pre a directory list operation you have the
        /// opportunity to change the names of the results here.
        /// </summary>
        public CbFltEnumerateDirectoryEventC OnEnumerateDirectoryC
        {
            get
            {
                CbFltEnumerateDirectoryEventC Result;
                Result = mOnEnumerateDirectoryC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnEnumerateDirectoryC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnEnumerateDirectoryN,
        /// called pre a directory list operation you have the
        /// opportunity to change the names of the results here.
        /// </summary>
        public CbFltEnumerateDirectoryEventN OnEnumerateDirectoryN
        {
            get
            {
                CbFltEnumerateDirectoryEventN Result;
                Result = mOnEnumerateDirectoryN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnEnumerateDirectoryN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnOpenFileC,
        /// Called pre open versus created to allow you to customize how the file is opened - the share mode
        /// is the first one to use for handling this.
        /// </summary>
        public CbFltOpenFileEventC OnOpenFileC
        {
            get
            {
                CbFltOpenFileEventC Result;
                Result = mOnOpenFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnOpenFileC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnOpenFileN,
        /// Called pre open versus created to allow you to customize how the file is opened - the share mode
        /// is the first one to use for handling this.
        /// </summary>
        public CbFltOpenFileEventN OnOpenFileN
        {
            get
            {
                CbFltOpenFileEventN Result;
                Result = mOnOpenFileN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnOpenFileN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnPostOpenFileC,
        /// activated post open file.
        /// </summary>
        public CbFltPostOpenFileEventC OnPostOpenFileC
        {
            get
            {
                CbFltPostOpenFileEventC Result;
                Result = mOnPostOpenFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnPostOpenFileC = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnCloseFileC,
        /// Called when the file is actually closed. When this call is made CBFlt3 has closed the handle and will not
        /// service the request any further - you should be clean up any per file data structures which you wish to free
        /// associated with this handle now. NOTE: When no sharing is enabled in the file system the first call you
        /// get when the file is opened by the process, the second is when it is actually closed.
        /// </summary>
        public CbFltCloseFileEventC OnCloseFileC
        {
            get
            {
                CbFltCloseFileEventC Result;
                Result = mOnCloseFileC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnCloseFileC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnCloseFileN,
        /// Called when the file is actually closed. When this call is made CBFlt3 has closed the handle and will not
        /// service the request any further - you should be clean up any per file data structures which you wish to free
        /// associated with this handle now. NOTE: When no sharing is enabled in the file system the first call you
        /// get when the file is opened by the process, the second is when it is actually closed.
        /// </summary>
        public CbFltCloseFileEventN OnCloseFileN
        {
            get
            {
                CbFltCloseFileEventN Result;
                Result = mOnCloseFileN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnCloseFileN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint OnSetFileSecurityC,
        /// Invoked to set file security mechanisms
        /// </summary>
        public CbFltSetFileSecurityEventC OnSetFileSecurityC
        {
            get
            {
                CbFltSetFileSecurityEventC Result;
                Result = mOnSetFileSecurityC;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnSetFileSecurityC = value;
            }
        }
        /// <summary>
        /// EventEntryPoint OnSetFileSecurityN,
        /// Invoked to set file security mechanisms
        /// </summary>
        public CbFltSetFileSecurityEventN OnSetFileSecurityN
        {
            get
            {
                CbFltSetFileSecurityEventN Result;
                Result = mOnSetFileSecurityN;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnSetFileSecurityN = value;
            }
        }

        /// <summary>
        /// EventEntryPoint <seealso cref="OnCloseEnumeration">OnCloseEnumeration</seealso>,
        /// Used to indicate that a directory enumeration has finished.
        /// This allows the filter to close internal resources allocated during the
        /// enumeration.
        /// </summary>
        public CbFltCloseEnumerationEvent OnCloseEnumeration
        {
            get
            {
                CbFltCloseEnumerationEvent Result;
                Result = mOnCloseEnumeration;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnCloseEnumeration = value;
            }
        }

        /// <summary>
        /// EventEntryPoint <seealso cref="OnReparseFileName">OnReparseFileName</seealso>,
        /// Access to manipulate the reparse point in use when the open file passes a reparse filename matching filter
        /// rule.
        /// </summary>
        public CbFltReparseFileNameEvent OnReparseFileName
        {
            get
            {
                CbFltReparseFileNameEvent Result;
                Result = mOnReparseFileName;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnReparseFileName = value;
            }
        }

        /// <summary>
        /// EventEntryPoint <seealso cref="OnReparseWithTag">OnReparseWithTag</seealso>,
        /// This allows the filter to specific a tag to use for reparsing e.g. a non MS
        /// reparse tag => one of your own - between 0xC0000000 and 0xFFFFFFFF
        /// </summary>
        public CbFltReparseWithTagEvent OnReparseWithTag
        {
            get
            {
                CbFltReparseWithTagEvent Result;
                Result = mOnReparseWithTag;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnReparseWithTag = value;
            }
        }

        /// <summary>
        /// EventEntryPoint <seealso cref="OnUserFsRequest">OnUserFsRequest</seealso>,
        /// This event allows you to handle UserFsRequests made by the file system
        /// which are not file IO related.
        /// </summary>
        public CbFltUserFsRequestEventN OnUserFsRequest
        {
            get
            {
                CbFltUserFsRequestEventN Result;
                Result = mOnUserFsRequest;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnUserFsRequest = value;
            }
        }

        /// <summary>
        /// EventEntryPoint <seealso cref="OnDeleteVirtualFile">OnDeleteVirtualFile</seealso>,
        /// This event allows you to handle file delete requests for the registed
        /// virtual file objects - objects created with CreateVirtualFile.
        /// </summary>
        public CbFltDeleteVirtualFileEvent OnDeleteVirtualFile
        {
            get
            {
                CbFltDeleteVirtualFileEvent Result;
                Result = mOnDeleteVirtualFile;
                return Result;
            }
            set
            {
                CheckInactive();
                mOnDeleteVirtualFile = value;
            }
        }
        /// <summary>
        /// Standard Component dispose pattern: disposing true also frees the list head, while the
        /// finalizer path releases only native state.
        /// </summary>
        protected override void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
        {
            try
            {
                if (disposing)
                {
                    // destructor
                    this.DisposeManaged();
                }
                else
                {
                    // finalizer
                    this.DisposeUnmanaged();
                }
            }
            finally
            {
                // Runs even if the cleanup above throws, so the base Component is always disposed.
                base.Dispose(disposing);
            }
        }
    }
}
