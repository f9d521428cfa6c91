/*
 * Holds a value as a lease that hands it to a callback when released.
 */
using System;
using Lannoto.Common.Tracing.Factories;
using Lannoto.Common.Utils;

namespace Lannoto.Providers.CoreStuff
{
	public sealed class ReleaseableLease<T> : Releasable, IReleasableLease<T>
	{
		private readonly T _instance;

		private Action<T> _onRelease;

		public ReleaseableLease(T instance, Action<T> onRelease)
		{
			_instance = instance;
			_onRelease = onRelease;
		}

		public T Instance => _instance;
		public override void Release()
		{
			_onRelease?.Invoke(_instance);
			// Cleared so later Release calls skip the callback.
			_onRelease = null;
		}
	}
}
