namespace Lannoto.EndPointBackup.Contracts.Interfaces
{
   /// <summary>
   /// Defines the parameters needed for symmetric encryption
   /// </summary>
   public interface ISymmetricParameters
   {
      /// <summary>
      /// Gets or sets the initialization vector used for symmetric encryption
      /// </summary>
      byte[] InitializationVector { get; set; }

      /// <summary>
      /// Gets or sets the key used for encryption of data in transit
      /// </summary>
      byte[] Key { get; set; }
   }
}
