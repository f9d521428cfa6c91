/*
 * Describes one directory twice over, by path fields and by tree-node fields (Id, Text, Parent,
 * Children), and is always typed as a folder.
 */
namespace Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation
{
	public class DirectoryDetailsBrief
	{
		public DirectoryDetailsBrief()
		{
			this.NodeType = NodeType.Folder;
			// Font Awesome class names for a large folder icon.
			Icon = "fa-lg fa fa-folder";
		}

		public string ParentDirectoryFullPath { get; set; }

		public string DirectoryName { get; set; }

		public string DirectoryFullPath { get; set; }

		public bool HasChildDirectories { get; set; }

		public string Id { get; set; }

		public string Text { get; set; }

		public string OriginalText { get; set; }

		public string Parent { get; set; }

		public bool Children { get; set; }

		public string Icon { get; set; }

		/// <summary>
		/// The private setter leaves the constructor as the only place that assigns it, so it stays
		/// Folder.
		/// </summary>
		public NodeType NodeType { get; private set; }
	}
}
