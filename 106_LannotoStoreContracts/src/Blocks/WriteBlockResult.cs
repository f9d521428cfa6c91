/*
 * Outcome values a block write reports; Processed is zero.
 */
namespace Lannoto.Store.Contracts.Blocks
{
    /// <summary>
    /// Written is what sets a block apart from one only Processed.
    /// </summary>
    public enum WriteBlockResult 
    {
        Processed, 
        Written
    }
}
