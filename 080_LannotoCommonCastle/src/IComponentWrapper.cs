/*
 * A releasable holder that exposes one component of type T.
 */
using Lannoto.Common.Utils;

namespace Lannoto.Common.Castle
{
	public interface IComponentWrapper<out T> : IReleasable
	{
		T Component { get; }
	}
}
