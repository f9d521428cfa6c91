/*
 * Sends each report to all listeners in parallel; Report returns once every listener has returned,
 * and listener exceptions surface together as an AggregateException.
 */
using System;
using System.Threading.Tasks;

namespace Lannoto.Common.Utils.Progressing
{
	public sealed class ProgressFork< T >
		:	IProgress< T >
	{
		private readonly IProgress< T >[]			_progressListeners;

		public				ProgressFork( params IProgress< T >[] progressListeners )
		{
			_progressListeners = progressListeners ?? throw new ArgumentNullException( nameof( progressListeners ) );
		}

		public void			Report( T progress )
		{
			Parallel.ForEach( _progressListeners, ( IProgress< T > lisener ) => lisener.Report( progress ) );
		}
	}
}
