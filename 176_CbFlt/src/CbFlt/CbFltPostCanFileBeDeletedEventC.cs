using System;

namespace CbFlt
{
    /// <summary>
    /// Raised after a delete request has run; Status points at the completion status.
    /// </summary>
    public delegate void CbFltPostCanFileBeDeletedEventC(
                  IntPtr FileAccessInfo,
                  string FileName,
                  IntPtr Status);
}
