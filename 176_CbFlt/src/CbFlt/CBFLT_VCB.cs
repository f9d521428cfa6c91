namespace CbFlt
{
    /// <summary>
    /// The driver's volume control block, handed to callbacks as a raw pointer (the VCB property)
    /// and only passed back to CbFlt3.dll.
    /// </summary>
    public struct CBFLT_VCB
    {
    }
}
