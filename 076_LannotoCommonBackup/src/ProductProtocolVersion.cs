/*
 * Serializable protocol version made of a product name, major and minor, which checks whether
 * another version is compatible with itself and formats itself for display.
 */
using System.Runtime.Serialization;

namespace Lannoto.Common.Backup
{
    [DataContract]
    public class ProductProtocolVersion
    {
        [DataMember]
        public int Major { get; set; }

        [DataMember]
        public int Minor { get; set; }

        [DataMember]
        public string Product { get; set; }

        public ProductProtocolVersion(string product, int major, int minor)
        {
            Product = product;
            Major = major;
            Minor = minor;
        }

        public bool IsSupported(ProductProtocolVersion protocolVersion)
        {
            // A match needs the same major, an equal or higher minor and the same product by
            // case-sensitive comparison, so AOS 2.3 accepts AOS 2.5 but rejects AOS 2.1 and AOS
            // 3.0.
            if (protocolVersion.Major == Major && protocolVersion.Minor >= Minor && protocolVersion.Product.Equals(Product))
                return true;

            return false;
        }

        public override string ToString()
        {
            return string.Format("Product : {0}, Major : {1}, Minor : {2}", Product, Major, Minor);
        }
    }
}
