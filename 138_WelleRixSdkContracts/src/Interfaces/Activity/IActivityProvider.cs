/*
 * Contract for checking whether activity items can be sent and compressing them to bytes.
 */
using WelleRix.Sdk.Contracts.Interfaces.Activity;

namespace WelleRix.Sdk.Contracts.Interfaces.Activity
{
    public interface IActivityProvider<T>
    {
        bool CanSendActivity(T activityItems);

        byte[] CompressActivity(T activityItems);
    }
}
