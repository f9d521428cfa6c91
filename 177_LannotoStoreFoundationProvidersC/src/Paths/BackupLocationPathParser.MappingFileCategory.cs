using Lannoto.Store.Foundation.Contracts.FileDetails;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
    public static partial class BackupLocationPathParser
    {
        /// <summary>
        /// Reads the kind letter of a mapping file name (Map_M_... or Map_I_...): M is a
        /// milestone mapping, I an interim one.
        /// </summary>
        public static bool TryParseMappingFileCategory(string value, out FileCategory category)
        {
            switch (value)
            {
                case "M":
                    category = FileCategory.MappingDb;
                    return true;
                case "I":
                    category = FileCategory.InterimMappingDb;
                    return true;
                default:
                    category = FileCategory.Invalid;
                    return false;
            }
        }
    }
}
