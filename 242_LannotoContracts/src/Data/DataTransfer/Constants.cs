using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer
{
    /// <summary>
    /// Fixed values shared by the data transfer parts.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The salt added to a backup password before the dedup encryption key is derived from it
        /// (EncryptionKey.Create with 100000 iterations), so the same password always gives the
        /// same key. The shipped product's value is not part of this code base: keys made here
        /// match each other, not those of backups encrypted by the shipped product.
        /// </summary>
        public static readonly byte[] DedupPwdPepper = Encoding.ASCII.GetBytes("Lannoto.DedupPwd");
    }
}
