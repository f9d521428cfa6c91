/*
 * Ties an extra instance to a creation context's burden, so that releasing what that context built
 * also passes the instance to kernel.ReleaseComponent.
 */
using Castle.MicroKernel;
using Castle.MicroKernel.Context;

namespace Lannoto.Common.Castle
{
	public static class WindsorHelpers
	{
		public static void AttachReleaseBurden(this IKernel kernel, CreationContext creationContext, object instance)
		{
			Burden burden = creationContext.CreateBurden(null, false);
			burden.SetRootInstance(instance);

			burden.Released += delegate (Burden b)
			{
				kernel.ReleaseComponent(b.Instance);
			};

			creationContext.AttachExistingBurden(burden);
		}
	}
}
