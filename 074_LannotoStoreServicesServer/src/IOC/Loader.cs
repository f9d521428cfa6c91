/*
 * Provides a static Load method whose body is empty, so calling it does nothing.
 */
using Castle.Core;

namespace Lannoto.Store.Services.Server.IOC
{
	public static class Loader
	{
		public static void Load()
		{

		}
	}
}
