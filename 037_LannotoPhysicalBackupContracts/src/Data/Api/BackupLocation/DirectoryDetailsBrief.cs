/*
 * Describes one directory in two ways: by its own path fields, and by a set of node fields laid
 * out for a tree data source. Every instance is marked as a folder node.
 */
namespace Lannoto.PhysicalBackup.Contracts.Data.Api.BackupLocation
{
    public class DirectoryDetailsBrief
    {
        /// <summary>
        /// Sets the folder icon class and the node type. NodeType has a private setter, so on
        /// objects built here it stays Folder.
        /// </summary>
        public DirectoryDetailsBrief()
        {
            NodeType = NodeType.Folder;
            Icon = "fa-lg fa fa-folder";
        }

        public string ParentDirectoryFullPath { get; set; }

        public string DirectoryName { get; set; }

        public string DirectoryFullPath { get; set; }

        public bool HasChildDirectories { get; set; }

        #region __TreeDataSource - FIELDS__

        public string Id { get; set; }

        public string Text { get; set; }

        public string OriginalText { get; set; }

        public string Parent { get; set; }

        public bool Children { get; set; }

        public string Icon { get; set; }

        public NodeType NodeType { get; private set; }

        #endregion
    }
}
