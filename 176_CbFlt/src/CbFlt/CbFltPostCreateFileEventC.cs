using System;

namespace CbFlt
{
    /// <summary>
    /// Raised after a create has run; Status points at the completion status, as in the other
    /// post callbacks.
    /// </summary>
    public delegate void CbFltPostCreateFileEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  uint DesiredAccess,
                  uint FileAttributes,
                  uint ShareMode,
                  uint CreateDisposition,
                  uint CreateOptions,
                  IntPtr Status);
}
