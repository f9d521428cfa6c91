/*
 * Returns restore details as an array of per-entity entries.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.BackupData;

namespace Lannoto.Obs.SharedContracts.Service.Data.Responses
{
	[DataContract]
	public class RestoreDetailsResponse : BaseResponse
	{
		[DataMember]
		public EntityRestoreDetails[] RestoreDetails { get; set; }
	}
}
