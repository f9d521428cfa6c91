/*
 * Plain record of a customer's id, name, deleted flag and EncryptionPasswordKcv number.
 */
namespace Lannoto.EndPointBackup.Contracts.Data
{
	public class CustomerInfo
	{
		public long EncryptionPasswordKcv { get; set; }
		public string Id { get; set; }
		public string Name { get; set; }
		public bool Deleted { get; set; }
	}
}
