/*
 * Creates a new Override<T> for each request, bound to the given log provider and file path; the
 * factory itself holds no state.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Providers.Overrides;

namespace Lannoto.Factories
{
    public class UserInterfaceServiceOverrideFactory : IOverrideFactory
    {
        public IOverride<T> CreateOverride<T>(ILogProvider logProvider, string filePath)
        {
            return new Override<T>(logProvider, filePath);
        }

        public void Release<T>(IOverride<T> @override)
        {
            @override = null;
        }
    }
}
