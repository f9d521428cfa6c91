using AsyncClient.DataTypes.Enums;

namespace eswrapper
{
    /// <summary>
    /// Holds folder type and associated icon identifier.
    /// </summary>
    public class FolderTypeIcon
    {
        /// <summary>
        /// Pairs a folder type name with its icon.
        /// </summary>
        public FolderTypeIcon(string type, IconID icon)
        {
            mFolderType = type;
            mIconID = icon;
        }
        public string mFolderType { get; set; }
        public IconID mIconID { get; set; }
    }
}
