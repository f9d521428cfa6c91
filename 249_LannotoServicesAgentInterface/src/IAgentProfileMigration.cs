/*
 * Declares WCF calls that start, query and finish a profile migration.
 */
using System.ServiceModel;
using Lannoto.Contracts.Data.ProfileMigration;
using Lannoto.Contracts.Data.Services;

namespace Lannoto.Services.Agent.Interface
{
	[ServiceContract]
	public interface IAgentProfileMigration
	{
		#region V8-V9

		[OperationContract]
		ServiceReturn StartProfileMigrationTool();

		[OperationContract]
		ServiceReturn<ProfileMigrationSupport> GetV8ProfileMigrationStatus();

		/// <summary>
		/// Returns void, so callers get no ServiceReturn from this call.
		/// </summary>
		[OperationContract]
		void HandleAfterMigration();
		#endregion
	}
}
