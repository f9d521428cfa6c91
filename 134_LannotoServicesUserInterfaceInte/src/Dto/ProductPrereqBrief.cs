/*
 * Gathers prerequisites for the user interface into one data contract: log path, branding through
 * ProductBrandManagerBrief, language, agent machine name, connection and live chat details, a
 * count of virtual machines, a monitoring switch and profile migration support.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.ProfileMigration;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
	[DataContract]
	public class ProductPrereqBrief
	{
		[DataMember]
		public string PathToLogs { get; set; }
		[DataMember]
		public ProductBrandManagerBrief ProductBrandManager { get; set; }
		[DataMember]
		public string Language { get; set; }
		[DataMember]
		public string AgentMachineName { get; set; }
		[DataMember]
		public ConnectionBrief Connection { get; set; }
		[DataMember]
		public LiveChatBrief LiveChatInfo { get; set; }
		[DataMember]
		public int NumberOfVmsWithCdp { get; set; }
		[DataMember]
		public bool EnableCmcMonitoring { get; set; }
		[DataMember]
		public ProfileMigrationSupport ProfileMigration { get; set; }
	}
}
