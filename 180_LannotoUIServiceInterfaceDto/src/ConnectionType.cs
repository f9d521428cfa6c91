/*
 * Local or remote connection kind, serializable as a data contract.
 */
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto {
	[DataContract]
	public enum ConnectionType {

		[EnumMember]
		Local,

		[EnumMember]
		Remote
	}

}
