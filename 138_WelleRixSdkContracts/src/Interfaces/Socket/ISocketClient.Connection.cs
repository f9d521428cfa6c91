using WelleRix.Sdk.Contracts.Data.Results;
using System;

namespace WelleRix.Sdk.Contracts.Interfaces.Socket
{
	/// <summary>
	/// Base level SocketClient
	/// </summary>
	public interface ISocketClient
	{
		/// <summary>
		/// If a connection to the cloud socket is made this event is fired.
		/// </summary>
		event Action OnConnect;

		/// <summary>
		/// If the connection to the cloud socket is lost this event is fired.
		/// </summary>
		event Action OnDisconnect;

		/// <summary>
		/// This event fires when cmc changes the time interval in which physical agent connects to the cloud socket.
		/// </summary>
		event Action<int> OnConnectionIntervalOverride;

		/// <summary>
		/// Attempts to create a connection to the CloudSocketServer with the provided access key and machineId.
		/// </summary>
		/// <returns>Returns a CloudReturnResult indicating success or failure</returns>
		CloudReturnResult Connect();

		/// <summary>
		/// Attempts to close the websocket connection.
		/// </summary>
		/// <returns>Returns a CloudReturnResult indicating success or failure</returns>
		CloudReturnResult Disconnect();
	}
}
