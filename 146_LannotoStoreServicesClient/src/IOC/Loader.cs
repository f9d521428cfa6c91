/*
 * Adds this assembly's trace renderers to the tracing factory on the first Load call only; later
 * calls return at once.
 */
using Lannoto.Common.Tracing.Factories;

namespace Lannoto.Store.Services.Client.IOC
{
	public static class Loader
	{
		static bool runOnce;
		public static void Load()
		{
			if (!runOnce)
			{
				runOnce = true;
				using (var renderers = FactoryManager.Instance.RendererContainerFactory.Create())
				{
					renderers.Instance.AddRenderersForAssembly(typeof(Loader).Assembly);
				}
			}
		}
	}
}
