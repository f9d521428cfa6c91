/*
 * Declares a start and stop pair for log retention handling.
 */
namespace WelleRix.Sdk.Contracts.Interfaces.Retention
{
    public interface ILoggingRetentionProvider
    {
        void Start();
        void Stop();
    }
}
