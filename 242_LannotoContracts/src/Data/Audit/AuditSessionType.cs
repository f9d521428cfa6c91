using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Audit
{
	/// <summary>
	/// The values are persisted in audit entries. Keep existing numbers stable and treat 0 as the
	/// default.
	/// </summary>
	[DataContract]
	public enum AuditSessionType
	{
		/// <summary>
		/// Unknown
		/// </summary>
		Unknown = 0,

		/// <summary>
		/// Console
		/// </summary>
		ManagementConsole = 1,

		/// <summary>
		/// MSP Agent
		/// </summary>
		MspAgent = 2,

		/// <summary>
		/// Error Reporter
		/// </summary>
		ErrorReporter = 3,
	}
}
