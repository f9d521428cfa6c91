using System;

namespace CbFlt
{
    /// <summary>
    /// Raised after a rename or move has run; the names are in the internal NT form and Status
    /// points at the completion status.
    /// </summary>
    public delegate void CbFltPostRenameOrMoveFileEventC(
                  IntPtr FileAccessInfo,
                  string OldFileName,
                  string NewFileName,
                  IntPtr Status);
}
