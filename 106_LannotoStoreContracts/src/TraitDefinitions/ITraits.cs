/*
 * Base trace-traits contract; each trait set reports its CategoryTraits value.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;

namespace Lannoto.Store.Contracts.TraitDefinitions
{
	public interface ITraits
	{
		CategoryTraits Category { get; }
	}
}
