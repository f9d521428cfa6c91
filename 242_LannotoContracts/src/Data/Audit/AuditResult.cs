using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Audit
{
	/// <summary>
	/// The numeric values are serialized, so never renumber existing members. Add new ones at the
	/// end.
	/// </summary>
	[DataContract]
	public enum AuditResult
	{
		/// <summary>
		/// Unknown
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// Success
		/// </summary>
		Success = 1,

		/// <summary>
		/// Error
		/// </summary>
		Error = 2,

		/// <summary>
		/// Network Error
		/// </summary>
		NetworkError = 3,

		/// <summary>
		/// InvalidCredentials
		/// </summary>
		FailedAuthentication = 4,

		/// <summary>
		/// User Not Allowed
		/// </summary>
		UserNotAllowed = 5,

		/// <summary>
		/// Not Initialized
		/// </summary>
		NotInitialized = 6,

		/// <summary>
		/// When the console is a different version than the Agent
		/// </summary>
		IncompatibleVersion = 7,

		/// <summary>
		/// Invalid token, but this is apart of passing authentication
		/// </summary>
		InvalidSessionToken = 8,

		/// <summary>
		/// Another client is already registered
		/// </summary>
		AnotherConsoleIsRegistered = 9
	}
}
