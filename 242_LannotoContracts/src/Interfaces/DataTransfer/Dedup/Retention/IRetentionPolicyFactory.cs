/*
 * Defines a factory contract that creates retention policies and accepts them back through
 * Release.
 */
namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention
{
    public interface IRetentionPolicyFactory
    {
        IRetentionPolicy CreateRetentionPolicy();

        void Release(IRetentionPolicy retentionPolicy);
    }
}
