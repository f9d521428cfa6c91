/*
 * Trace traits for a service, adding its ServiceTypeTraits kind.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Store.Contracts.Tracing;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
	public interface IServiceTraits : ITraits
	{
		ServiceTypeTraits ServiceType { get; }
	}
}
