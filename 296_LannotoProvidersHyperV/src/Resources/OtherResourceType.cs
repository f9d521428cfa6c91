/*
 * Holds the element name used to recognize a diskette controller resource.
 */
namespace Lannoto.Providers.HyperV.Resources
{
    public static class OtherResourceType
    {
        public const string DisketteController = "Microsoft Virtual Diskette Controller";
    }
}
