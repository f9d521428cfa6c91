using Lannoto.Contracts.Data.Callbacks;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.Callbacks
{
	/// <summary>
	/// Holds the queue of callback arguments waiting to be delivered to the management console.
	/// </summary>
	public interface ICallbackProvider
	{
		/// <summary>
		/// This status decides whether AddArgumentToCallbackQueue with onlyAddIfConsoleConnected
		/// set to true accepts or rejects an argument.
		/// </summary>
		void UpdateConsoleConnectionStatus(bool connected);

		void ClearCallbackQueue();

		/// <summary>
		/// Adds a new entry to the pending callback queue for the console. If the destination is not yet registered, it will go to the pending queue.
		/// </summary>
		/// <param name="onlyAddIfConsoleConnected">If false, will always add to queue, regardless of the console connection status.</param>
		/// <returns>True if added, false if blocked due to onlyAddIfConsoleConnected</returns>
		bool AddArgumentToCallbackQueue(CallbackArgument argument, bool onlyAddIfConsoleConnected = true);

		/// <summary>
		/// Get the callback arguments as a read-only list.
		/// </summary>
		IReadOnlyList<CallbackArgument> GetCallbackArguments();
	}
}
