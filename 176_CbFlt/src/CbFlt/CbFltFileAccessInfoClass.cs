using System;

namespace CbFlt
{
    /// <summary>
    /// The access information of one filtered request, given to the N callbacks in place of the
    /// raw pointer that the C callbacks get.
    /// </summary>
    public class CbFltFileAccessInfoClass
    {
        public CbFltFileAccessInfoClass(IntPtr fileAccessInfo)
        {
            this.Handle = fileAccessInfo;
        }

        /// <summary>
        /// The native access information that CbFlt3.dll passed to the callback.
        /// </summary>
        public IntPtr Handle { get; private set; }
    }
}
