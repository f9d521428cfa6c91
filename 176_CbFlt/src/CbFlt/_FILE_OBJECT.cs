namespace CbFlt
{
    /// <summary>
    /// The kernel's file object, returned by CbFltGetOriginatorToken as an opaque pointer.
    /// </summary>
    public struct _FILE_OBJECT
    {
    }
}
