using System;
namespace CbFlt
{
    /// <summary>
    /// Bit flags, so values can be OR'd together in one rule. EnumerateDirectory uses the top bit
    /// (0x80000000), well apart from the low file-operation bits, so a mask of 0x3FFF covers every
    /// value except enumeration.
    /// </summary>
    public enum CbFltAccessFlags : uint
    {
        /// <summary>
        /// None (0) has no bits set; a rule built with it matches no access kind of its own.
        /// </summary>
        None = 0x00,
        Create = 0x01,
        MoveFile = 0x02,
        Rename = 0x04,
        DeleteFile = 0x08,
        SetLink = 0x10,
        SetAttributes = 0x20,
        SetSecurity = 0x40,
        SetEnd = 0x80,
        SetAllocationSize = 0x100,
        ReadFile = 0x200,
        WriteFile = 0x400,
        ReadSecurity = 0x800,
        CreateHardLink = 0x1000,
        CreateReparsePoint = 0x2000,
        /// <summary>
        /// This top-bit value still fits because the enum is backed by uint. It is cast with (uint)
        /// before it goes to native code, so it is never read as a negative int.
        /// </summary>
        EnumerateDirectory = 0x80000000
    }

    /// <summary>
    /// Bit flags for callback rules, combined with |. The wrapper ORs PostReadCallback and
    /// PostWriteCallback in itself when the matching post handler is set and the filter is active.
    /// </summary>
    public enum CbFltCallbackFlags : uint
    {
        None = 0x00,
        ReadCallback = 0x01,
        WriteCallback = 0x02,
        EnumCallback = 0x04,
        PostOpenCallback = 0x08,
        /// <summary>
        /// Added automatically in the Add*CallbackRule methods while OnPostReadFileC is non-null,
        /// so callers need not pass it.
        /// </summary>
        PostReadCallback = 0x10,
        /// <summary>
        /// Added automatically in the Add*CallbackRule methods while OnPostWriteFileC is non-null.
        /// </summary>
        PostWriteCallback = 0x20,
        OpenCallback = 0x40,
        DeleteCallback = 0x80
    }

    /// <summary>
    /// Values match the Win32 FILE_SHARE_READ (1), FILE_SHARE_WRITE (2) and FILE_SHARE_DELETE (4)
    /// bits. ShareModeAll is 1|2|4 = 7.
    /// </summary>
    public enum CbFltShareModes: uint
    {
        /// <summary>
        /// Zero means exclusive access: no other opener may read, write or delete.
        /// </summary>
        ShareModeNone = 0x00000000,
        ShareModeDelete = 0x00000004,
        ShareModeRead = 0x00000001,
        ShareModeWrite = 0x00000002,
        /// <summary>
        /// 7 is the OR of the three single bits above; keep it in step if a bit is added.
        /// </summary>
        ShareModeAll = 0x00000007
    }

    /// <summary>
    /// Takes no arguments; it only signals that attach has finished.
    /// </summary>
    public delegate void CbFltFilterAttachEvent();

    public delegate void CbFltFilterDetachEvent();

    /// <summary>
    /// VolumeProperties and SerialNumber are raw 32-bit values passed through from the volume as
    /// they are.
    /// </summary>
    public delegate void CbFltFilterAttachToFsVolumeEvent(string VolumeName,
                   string NetworkName,
                   uint SerialNumber,
                   string FileSystemName,
                   uint VolumeProperties);

    /// <summary>
    /// Only the volume name is supplied on detach.
    /// </summary>
    public delegate void CbFltFilterDetachFromFsVolumeEvent(string VolumeName);

    // allows the filter to decline a create filter
    public delegate bool CbFltCreateFileEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string FileName,
                  uint DesiredAccess,
                  uint FileAttributes,
                  uint ShareMode,
                  uint CreateDisposition,
                  uint CreateOptions);

    /// <summary>
    /// The C variants get the access info as a raw IntPtr rather than a CbFltFileAccessInfoClass.
    /// They return void, so they cannot decline the request through a return value the way the N
    /// variants can.
    /// </summary>
    public delegate void CbFltCreateFileEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  uint DesiredAccess,
                  uint FileAttributes,
                  uint ShareMode,
                  uint CreateDisposition,
                  uint CreateOptions);

    // this offers the user the opportunity to insert an allocation size into the file
    public delegate void CbFltSetAllocationSizeEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string FileName,
                  Int64 AllocationSize);

    /// <summary>
    /// AllocationSize is a signed 64-bit byte count.
    /// </summary>
    public delegate void CbFltSetAllocationSizeEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  Int64 AllocationSize);

    // offers the user the opportunity to truncate the file
    public delegate void CbFltSetEndOfFileEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string FileName,
                  Int64 EndOfFile);

    /// <summary>
    /// EndOfFile is a signed 64-bit byte offset.
    /// </summary>
    public delegate void CbFltSetEndOfFileEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  Int64 EndOfFile);

    // offers the user the opportunity to intercept the set file attributes request
    public delegate void CbFltSetFileAttributesEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string FileName,
                  uint FileAttributes);
    /// <summary>
    /// FileAttributes is the raw attribute bit mask as requested.
    /// </summary>
    public delegate void CbFltSetFileAttributesEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  uint FileAttributes);

    // this is the feature that an anti-virus program requires to be able to figure out if the process can delete the file
    public delegate bool CbFltCanFileBeDeletedEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string FileName);
    /// <summary>
    /// The C variant returns nothing; unlike CbFltCanFileBeDeletedEventN, it has no bool to report
    /// the decision with.
    /// </summary>
    public delegate void CbFltCanFileBeDeletedEventC(
                  IntPtr FileAccessInfo,
                  string FileName);

    // before a rename or move operation can be carried out we must call the test function for the filter
    // reference gets current filename - we must set it to the new file name which we want to rename
    // or move too.
    // WARNING: CBFlt3 uses fully qualified NT style filenames internally, don't try to access the file directly
    // using a win32 call here.
    public delegate bool CbFltRenameOrMoveFileEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string OldFileName,
                  string NewFileName);
    /// <summary>
    /// Names here are in the internal NT form, as the warning above notes. Do not pass them
    /// straight to Win32 file calls.
    /// </summary>
    public delegate bool CbFltRenameOrMoveFileEventC(
                  IntPtr  FileAccessInfo,
                  string OldFileName,
                  string NewFileName);

    // calls are filtered to the VFS for read and write operations
    public delegate bool CbFltReadFileEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string FileName,
                  Int64 Position,
                  Int64 Length,
                  IntPtr Buffer);
    /// <summary>
    /// The C read callback gets no buffer, because it runs before the data exists. Post-read is
    /// where the buffer and BytesRead appear.
    /// </summary>
    public delegate void CbFltReadFileEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  Int64 Position,
                  Int64 Length);


    // post callbacks are provided so that the file
    // can be inspected after it has been read.
    public delegate void CbFltPostReadFileEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  Int64 Position,
                  Int64 Length,
                  IntPtr Buffer,
                  Int64 BytesRead,
                  IntPtr Status);

    /// <summary>
    /// Buffer points at unmanaged memory of Length bytes. Reading past Length runs outside the
    /// request.
    /// </summary>
    public delegate bool CbFltWriteFileEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string FileName,
                  Int64 Position,
                  Int64 Length,
                  IntPtr Buffer);

    // for write callbacks, a buffer is supplied
    public delegate void CbFltWriteFileEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  Int64 Position,
                  Int64 Length,
                  IntPtr Buffer);

    /// <summary>
    /// Status is a pointer into native memory, not a value. Write through it to change the
    /// completion status.
    /// </summary>
    public delegate void CbFltPostWriteFileEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  Int64 Position,
                  Int64 Length,
                  Int64 BytesWritten,
                  IntPtr Status);

    // just before a directory enumeration is started, the pre callback may
    // indicate that the  filenames in the directory should be blocked.
    public delegate bool CbFltEnumerateDirectoryEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string DirectoryName,
                  string SearchPattern);
    /// <summary>
    /// SearchPattern is the pattern the enumerating caller supplied.
    /// </summary>
    public delegate void CbFltEnumerateDirectoryEventC(
                  IntPtr FileAccessInfo,
                  string DirectoryName,
                  string SearchPattern);

    /// <summary>
    /// ShareMode holds CbFltShareModes bits; CreateOptions is passed through as a raw value.
    /// </summary>
    public delegate bool CbFltOpenFileEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string FileName,
                  uint DesiredAccess,
                  uint ShareMode,
                  uint CreateOptions);
    /// <summary>
    /// The C variant of the open callback returns void, so it has no return value to decline with.
    /// </summary>
    public delegate void CbFltOpenFileEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  uint DesiredAccess,
                  uint ShareMode,
                  uint CreateOptions);

    /// <summary>
    /// FileId and Status are only meaningful after the open has run. Status is a pointer, so
    /// writing through it changes the result.
    /// </summary>
    public delegate void CbFltPostOpenFileEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  uint DesiredAccess,
                  uint ShareMode,
                  uint CreateOptions,
                  ulong FileId,
                  IntPtr Status);

    /// <summary>
    /// The N close callback returns nothing; a close cannot be refused.
    /// </summary>
    public delegate void CbFltCloseFileEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string FileName);
    /// <summary>
    /// The C form of the close callback takes the access info as a raw IntPtr.
    /// </summary>
    public delegate void CbFltCloseFileEventC(
                  IntPtr FileAccessInfo,
                  string FileName);

    // this method gives the extender an opportunity to modify or return completely different file sizes
    // a good example is, for implementing NTFS deny write operations, save the file space if the file
    // is only 99% full etc etc
    public delegate void CbFltPostGetFileSizesEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  ref Int64 FileEnd,
                  ref Int64 FileAllocationSize);
    /// <summary>
    /// The sizes come in by ref, so a handler can change what the caller reports.
    /// </summary>
    public delegate void CbFltGetFileSizesEventN(
                   CbFltFileAccessInfoClass FileAccessInfo,
                   string FileName,
                   ref Int64 FileEnd,
                   ref Int64 FileAllocationSize);

    // security methods are simply passed along for extra protection - ie you can simulate a correct windows
    // directory by returning view only permissions to that directory etc.
    public delegate bool CbFltSetFileSecurityEventN(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string FileName,
                  SecurityInformationType SecurityInformation);
    /// <summary>
    /// SecurityInformation says which parts of the descriptor are being set.
    /// </summary>
    public delegate void CbFltSetFileSecurityEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  SecurityInformationType SecurityInformation);

    /// <summary>
    /// Raised once an enumeration ends, so per-enumeration state set up in the enumerate callback
    /// can be released.
    /// </summary>
    public delegate void CbFltCloseEnumerationEvent(
                  CbFltFileAccessInfoClass FileAccessInfo,
                  string DirectoryName,
                  string SearchPattern
    );
    
    // Support for Reparse Points
    public delegate void CbFltReparseFileNameEvent(
        IntPtr Fi,
        string FileName,
        IntPtr ReparsePointBuffer ); 
    /// <summary>
    /// Tag is passed by ref so the handler can replace it. The property docs place custom tags in
    /// 0xC0000000..0xFFFFFFFF.
    /// </summary>
    public delegate void CbFltReparseWithTagEvent(
        IntPtr Fi,
        string FileName,
        ref uint Tag);
    /// <summary>
    /// Both outputs must be assigned before returning. CompletionStatus is a signed status code;
    /// BytesReturned must not exceed OutputBufferSize.
    /// </summary>
    public delegate void CbFltUserFsRequestEventN(
        CbFltFileAccessInfoClass FileAccessInfo,
        uint IoControlCode,
        IntPtr InputBuffer,
        UInt32 InputBufferSize,
        IntPtr OutputBuffer,
        UInt32 OutputBufferSize,
        out int CompletionStatus,
        out UInt32 BytesReturned);

    /// <summary>
    /// Only used for files made through CreateVirtualFile.
    /// </summary>
    public delegate void CbFltDeleteVirtualFileEvent(IntPtr FileAccessInfo,
        string  FileName);

}
