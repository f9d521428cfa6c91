/*
 * Minimal lifecycle contract: implementers expose only Start and Stop.
 */
namespace Lannoto.Contracts.Interfaces.Workers
{
    public interface IWorker
    {
        void Start();
        void Stop();
    }
}
