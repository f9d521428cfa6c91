/*
 * Fixed product code strings, usable as the Product value of ProductProtocolVersion.
 */
namespace Lannoto.Common.Backup
{
    public class ProductConstants
    {
        public const string Aos = "AOS";
        public const string Rentevan = "RENTEVAN";
        public const string Apsb = "APSB";
        public const string Epb = "EPB";
    }
}
