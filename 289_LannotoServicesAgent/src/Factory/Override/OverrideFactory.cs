/*
 * Creates a file-backed override of type T with the given log provider for IOverrideFactory;
 * Release leaves the instance untouched.
 */
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Overrides;
using Lannoto.Providers.Overrides;

namespace Lannoto.Services.Agent.Factory.Override
{
	public class OverrideFactory : IOverrideFactory
	{
		public IOverride<T> CreateOverride<T>(ILogProvider logProvider, string filePath)
		{
			return new Providers.Overrides.Override<T>(logProvider, filePath);
		}

		public void Release<T>(IOverride<T> @override)
		{
		}
	}
}
