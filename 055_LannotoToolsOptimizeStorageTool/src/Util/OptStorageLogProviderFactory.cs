/*
 * Supplies file-backed log providers. A path given to the constructor or to CreateLogProvider
 * replaces the held provider, and a null or empty path returns the last one, which is null if none
 * was made. Release disposes the given provider.
 */
using System;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Logging;

namespace Lannoto.Tools.OptimizeStorageTool.Util
{
	public class OptStorageLogProviderFactory : ILogProviderFactory
	{
		private ILogProvider _logProvider;
		public OptStorageLogProviderFactory()
		{
		}

		public OptStorageLogProviderFactory(string filePath)
		{
			_logProvider = new LogProvider(filePath);
		}

		public ILogProvider CreateLogProvider(string filePath = null)
		{
			if(!string.IsNullOrEmpty(filePath))
				_logProvider = new LogProvider(filePath);
			return _logProvider;
		}

		public void Release(ILogProvider logProvider)
		{
			((IDisposable) logProvider).Dispose();
		}
	}
}
