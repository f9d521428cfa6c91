/*
 * Names the resource subtype string of a virtual diskette controller.
 */
namespace Lannoto.Providers.HyperV.Utilities
{
    public static class OtherResourceType
    {
        public const string DisketteController = "Microsoft Virtual Diskette Controller";

    }
}
