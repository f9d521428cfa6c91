using System.Runtime.Serialization;

// ReSharper disable once CheckNamespace
namespace Lannoto.UI.Service.Interface.Dto
{
	/// <summary>
	/// Outcome recorded for a single file in a backup.
	/// </summary>
	[DataContract]
	public enum FileBriefStatus {

        [EnumMember]
        Successful,
        [EnumMember]
        Skipped,
        [EnumMember]
        Error
    }

}
