/*
 * Lock group overrides; StartFromScratch is the only value, numbered zero.
 */
namespace Lannoto.Store.Contracts
{
    public enum LockGroupOverride
    {
        StartFromScratch
    }
}
