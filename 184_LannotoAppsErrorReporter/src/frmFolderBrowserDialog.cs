/*
 * A modal folder picker for choosing where the error report is saved, built on a TreeView that
 * loads lazily. Each node's Tag holds its folder's full path. A node gets one placeholder child
 * when its folder has subfolders, so the tree shows an expand glyph. Expanding a node replaces its
 * children with the real non-hidden, non-system subfolders, each repeating the placeholder check
 * one level down. OK proves the chosen folder is writable with a throwaway file before exposing it
 * through SelectedPath, and Cancel clears it.
 */
using Lannoto.Base.Utilities.FileSystem;
using Strings = Lannoto.Resources.Strings;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Lannoto.Apps.ErrorReporter
{
	public class frmFolderBrowserDialog : Form
	{
		#region Properties

		/// <summary>
		/// Empty until OK passes its write test, and reset to empty by Cancel. Drive roots keep
		/// their trailing backslash (C:\), while deeper folders lose it (C:\Logs).
		/// </summary>
		public string SelectedPath
		{
			get
			{
				return this.selectedPath;
			}
			set 
			{ 
				this.selectedPath = value;
			}
		}
		private string selectedPath = "";

		#endregion

		#region Constructor

		/// <summary>
		/// Adds one root node per drive from DriveInfo.GetDrives. LoadDriveNode selects each node
		/// as it is added, so the last drive ends up selected. Icon and captions set here override
		/// the designer values because they come after InitializeComponent.
		/// </summary>
		public frmFolderBrowserDialog()
		{
			InitializeComponent();
            SetStringResources();

            this.Icon = frmTroubleShooter.brandManager.ProductIcon;

            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                LoadDriveNode(d.RootDirectory.FullName, d.Name);
            }
		}

        /// <summary>
        /// Shows a single root node labelled Drive whose contents come from Path, in place of the
        /// drive list.
        /// </summary>
        public frmFolderBrowserDialog(string Path, string Drive)
        {
            InitializeComponent();
            SetStringResources();

            this.Icon = frmTroubleShooter.brandManager.ProductIcon;
            LoadDriveNode(Path, Drive);
        }

        #endregion

        #region String Resources

        private void SetStringResources()
        {
            
            this.btnNew.Text = Strings.ErrorReporterResources.str_New_Folder;
            this.btnCancel.Text = Strings.ErrorReporterResources.str_Cancel;
            this.btnOK.Text = Strings.ErrorReporterResources.str_Select_Folder1;
            this.Text = Strings.ErrorReporterResources.str_Choose_where_to_save_the_Error_Report;
        }

        #endregion

        #region Support functions

        /// <summary>
        /// The root's children are loaded and the node expanded at once, so only the levels below
        /// it rely on placeholders.
        /// </summary>
        private void LoadDriveNode(string Path, string Drive)
        {
            TreeNode tn = trvMain.Nodes.Add(Drive);
            tn.Tag = Path;
            tn.ImageIndex = 0;
            tn.SelectedImageIndex = 0;
            LoadDirectory(tn);
            tn.Expand();
            trvMain.SelectedNode = tn;
        }

        /// <summary>
        /// Adds the placeholder only if the folder exists and has at least one subdirectory. Any
        /// error, such as a folder that can't be listed, is swallowed, and the node stays without
        /// an expand glyph.
        /// </summary>
        private void AddDummieSubFolders(TreeNode TreeNode)
        {
            try
            {
                if (TreeNode.Tag == null)
                {
                    return;
                }

                string FullPath = TreeNode.Tag.ToString();
                if (FullPath != "")
                {
                    DirectoryInfo dir = new DirectoryInfo(FullPath);
                    if (dir.Exists == true)
                    {
                        if (dir.GetDirectories().Length > 0)
                        {
                            TreeNode.Nodes.Add(Strings.ErrorReporterResources.str_Directory_Contents); // This dummy node will be removed when the tree node is expanded.
                            if (TreeNode.ImageIndex == 1)
                            {
                                TreeNode.ImageIndex = 1;
                                TreeNode.SelectedImageIndex = 1;
                            }
                        }
                    }
                }
            }
            catch { }
            return;
        }

        /// <summary>
        /// Clearing the children first removes the placeholder and avoids duplicates when a node is
        /// reloaded. Listing errors are swallowed, leaving the node empty.
        /// </summary>
        private void LoadDirectory(TreeNode TreeNode)
        {
            try
            {
                if (TreeNode.Tag == null)
                {
                    return;
                }

                string FullPath = TreeNode.Tag.ToString();
                if (FullPath != "")
                {
                    DirectoryInfo dir = new DirectoryInfo(FullPath);
                    if (dir.Exists == true)
                    {
                        TreeNode.Nodes.Clear();
                        foreach (DirectoryInfo subDirClass in dir.GetDirectories())
                        {
                            // Attributes are tested through their text form, so any folder whose
                            // flags include Hidden or System is left out.
                            if (!subDirClass.Attributes.ToString().Contains("Hidden"))
                            {
                                if (!subDirClass.Attributes.ToString().Contains("System"))
                                {
                                    TreeNode subDir = TreeNode.Nodes.Add(subDirClass.Name);
                                    // Child paths end in a slash so file names can be appended
                                    // directly, as btnOK_Click does.
                                    subDir.Tag = FileUtilities.AddFinalSlashToPath(subDirClass.FullName);
                                    subDir.ImageIndex = 1;
                                    subDir.SelectedImageIndex = 1;
                                    AddDummieSubFolders(subDir);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }
        }
        #endregion

        #region Event handlers

        /// <summary>
        /// Fires before every expansion, so a folder's children are re-read from disk each time it
        /// is opened.
        /// </summary>
        private void trvMain_BeforeExpand(object sender, TreeViewCancelEventArgs e)
		{
			LoadDirectory(e.Node);
		}

		/// <summary>
		/// After a folder is created under the selected node, a collapsed node is loaded if empty
		/// and then expanded, while an expanded node is reloaded in place, so the new folder shows
		/// either way.
		/// </summary>
		private void btnNew_Click(object sender, EventArgs e)
		{
			if (trvMain.SelectedNode != null)
			{
				frmFolderBrowserDialogNewFolder frmNew = new frmFolderBrowserDialogNewFolder(trvMain.SelectedNode.Tag.ToString());
				if (frmNew.ShowDialog(this) == DialogResult.OK)
				{
					if (trvMain.SelectedNode.IsExpanded == false)
					{
						if (trvMain.SelectedNode.Nodes.Count == 0)
						{
							LoadDirectory(trvMain.SelectedNode);
						}
						trvMain.SelectedNode.Expand();
					}
					else
					{
						LoadDirectory(trvMain.SelectedNode);
					}
				}
				frmNew.Dispose();
			}
		}

		/// <summary>
		/// Tests write access by creating and deleting a file named TEST plus the current UTC file
		/// time with a .dat extension. For a drive root, detected by the last backslash at index 2
		/// as in C:\, the test runs in an OopsBackup subfolder that is created and left in place.
		/// On failure the dialog stays open after the warning.
		/// </summary>
		private void btnOK_Click(object sender, EventArgs e)
		{
			if (trvMain.SelectedNode == null)
			{
                System.Windows.Forms.MessageBox.Show(this, Strings.ErrorReporterResources.str_frmFolderBrowserDialog_PleaseSelectFolder, Strings.ErrorReporterResources.str_frmFolderBrowserDialog_NoFolderIsSelected);
				return;
			}

			selectedPath = trvMain.SelectedNode.Tag.ToString();

			try
			{
				string tempFilePath = FileUtilities.AddFinalSlashToPath(selectedPath) + "TEST" + DateTime.Now.ToFileTimeUtc().ToString() + ".dat";
				if (selectedPath.LastIndexOf("\\") == 2)
				{
					System.IO.Directory.CreateDirectory(FileUtilities.AddFinalSlashToPath(selectedPath) + "OopsBackup\\");
					tempFilePath = FileUtilities.AddFinalSlashToPath(selectedPath) + "OopsBackup\\TEST" + DateTime.Now.ToFileTimeUtc().ToString() + ".dat";
				}
				System.IO.FileStream fs = System.IO.File.Create(tempFilePath);
				fs.Close();
				fs.Dispose();
				System.IO.File.Delete(tempFilePath);
			}
			catch
			{
                System.Windows.Forms.MessageBox.Show(this, Strings.ErrorReporterResources.str_frmFolderBrowserDialog_PleaseEnsureAccessRights, frmTroubleShooter.brandManager.ProductName + Strings.ErrorReporterResources.str_frmFolderBrowserDialog_UnableToWriteToFolder);              
                return;
			}

			// C:\ has its last backslash at index 2 and keeps it; C:\Logs\ has it at index 7 and
			// becomes C:\Logs.
			if (selectedPath.LastIndexOf("\\") > 2)
			{
				selectedPath = FileUtilities.RemoveFinalSlashFromPath(selectedPath);
			}

			this.DialogResult = DialogResult.OK;
			this.Close();
		}

		/// <summary>
		/// The designer gives this button a DialogResult of Cancel, so the form closes after this
		/// handler.
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			selectedPath = "";
			this.DialogResult = DialogResult.Cancel;
		}

		#endregion

		#region Designer Code

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// imgMainImageList holds the drive image at index 0 and the folder image at index 1, the
		/// indexes assigned to nodes above.
		/// </summary>
		private System.Windows.Forms.TreeView trvMain;
		private System.Windows.Forms.Panel pnlBottom;
		private System.Windows.Forms.Panel pnlMain;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.ImageList imgMainImageList;
		private System.Windows.Forms.Button btnNew;

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmFolderBrowserDialog));
            this.trvMain = new System.Windows.Forms.TreeView();
            this.imgMainImageList = new System.Windows.Forms.ImageList(this.components);
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.btnNew = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.pnlMain = new System.Windows.Forms.Panel();
            this.pnlBottom.SuspendLayout();
            this.pnlMain.SuspendLayout();
            this.SuspendLayout();
            // 
            // trvMain
            // 
            this.trvMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.trvMain.ImageIndex = 0;
            this.trvMain.ImageList = this.imgMainImageList;
            this.trvMain.Location = new System.Drawing.Point(15, 15);
            this.trvMain.Name = "trvMain";
            this.trvMain.SelectedImageIndex = 0;
            this.trvMain.Size = new System.Drawing.Size(354, 273);
            this.trvMain.TabIndex = 0;
            this.trvMain.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this.trvMain_BeforeExpand);
            // 
            // imgMainImageList
            // 
            this.imgMainImageList.ImageStream = ((System.Windows.Forms.ImageListStreamer) (resources.GetObject("imgMainImageList.ImageStream")));
            this.imgMainImageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imgMainImageList.Images.SetKeyName(0, "Drive24.png");
            this.imgMainImageList.Images.SetKeyName(1, "folder-26.png");
            // 
            // pnlBottom
            // 
            this.pnlBottom.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.pnlBottom.Controls.Add(this.btnNew);
            this.pnlBottom.Controls.Add(this.btnCancel);
            this.pnlBottom.Controls.Add(this.btnOK);
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottom.Location = new System.Drawing.Point(0, 303);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new System.Drawing.Size(384, 36);
            this.pnlBottom.TabIndex = 1;
            // 
            // btnNew
            // 
            this.btnNew.Location = new System.Drawing.Point(15, 7);
            this.btnNew.Name = "btnNew";
            this.btnNew.Size = new System.Drawing.Size(101, 23);
            this.btnNew.TabIndex = 2;
            this.btnNew.Text = "New Folder...";
            this.btnNew.UseVisualStyleBackColor = true;
            this.btnNew.Click += new System.EventHandler(this.btnNew_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(273, 7);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(96, 23);
            this.btnCancel.TabIndex = 1;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            this.btnOK.Anchor = ((System.Windows.Forms.AnchorStyles) ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnOK.Location = new System.Drawing.Point(171, 7);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(96, 23);
            this.btnOK.TabIndex = 0;
            this.btnOK.Text = "Select Folder";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // pnlMain
            // 
            this.pnlMain.BackColor = System.Drawing.Color.WhiteSmoke;
            this.pnlMain.Controls.Add(this.trvMain);
            this.pnlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlMain.Location = new System.Drawing.Point(0, 0);
            this.pnlMain.Margin = new System.Windows.Forms.Padding(0);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Padding = new System.Windows.Forms.Padding(15);
            this.pnlMain.Size = new System.Drawing.Size(384, 303);
            this.pnlMain.TabIndex = 2;
            // 
            // frmFolderBrowserDialog
            // 
            this.AcceptButton = this.btnOK;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new System.Drawing.Size(384, 339);
            this.Controls.Add(this.pnlMain);
            this.Controls.Add(this.pnlBottom);
            this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(400, 375);
            this.Name = "frmFolderBrowserDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Choose where to save the Error Report";
            this.pnlBottom.ResumeLayout(false);
            this.pnlMain.ResumeLayout(false);
            this.ResumeLayout(false);

		}
		#endregion

		#endregion

	}
}
