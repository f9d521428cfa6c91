namespace Lannoto.Apps.AttachConfig.UI
{
    partial class PopulateAttachConfigParamsControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PopulateAttachConfigParamsControl));
            this.folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
            this.rdbtnAos = new System.Windows.Forms.RadioButton();
            this.rdbtnRentevan = new System.Windows.Forms.RadioButton();
            this.lblSelectionType = new System.Windows.Forms.Label();
            this.grpBkp = new System.Windows.Forms.GroupBox();
            this.pnlRentevanBackupLocation = new System.Windows.Forms.Panel();
            this.lblRentevanBackupLocation = new System.Windows.Forms.Label();
            this.txtRentevanFolder = new System.Windows.Forms.TextBox();
            this.lblRentevanBkWarning = new System.Windows.Forms.Label();
            this.btnRentevanBrowserFolder = new System.Windows.Forms.Button();
            this.pnlAosBackupLocation = new System.Windows.Forms.Panel();
            this.lblAosBackupLocation = new System.Windows.Forms.Label();
            this.lblAosBkWarning = new System.Windows.Forms.Label();
            this.txtAosFolder = new System.Windows.Forms.TextBox();
            this.btnAosBrowserFolder = new System.Windows.Forms.Button();
            this.lblBkNote = new System.Windows.Forms.Label();
            this.grpRentevanNetwork = new System.Windows.Forms.GroupBox();
            this.lblRentevanPassword = new System.Windows.Forms.Label();
            this.lblRentevanUserName = new System.Windows.Forms.Label();
            this.lblRentevanDomain = new System.Windows.Forms.Label();
            this.txtRentevanPassword = new System.Windows.Forms.TextBox();
            this.txtRentevanUserName = new System.Windows.Forms.TextBox();
            this.txtRentevanDomain = new System.Windows.Forms.TextBox();
            this.grpEnc = new System.Windows.Forms.GroupBox();
            this.lblEncKeyWarning = new System.Windows.Forms.Label();
            this.txtConfirmMstrEncKey = new System.Windows.Forms.TextBox();
            this.lblConMasterEncKey = new System.Windows.Forms.Label();
            this.lblMasterEncKey = new System.Windows.Forms.Label();
            this.txtMstrEncKey = new System.Windows.Forms.TextBox();
            this.grpAosPwd = new System.Windows.Forms.GroupBox();
            this.lblAos = new System.Windows.Forms.Label();
            this.lblPwdWarning = new System.Windows.Forms.Label();
            this.lblConfigPassword = new System.Windows.Forms.Label();
            this.lblConConfigPwd = new System.Windows.Forms.Label();
            this.txtConfigPwd = new System.Windows.Forms.TextBox();
            this.txtConfirmConfigPwd = new System.Windows.Forms.TextBox();
            this.grpType = new System.Windows.Forms.GroupBox();
            this.rdbtnRentevanAos = new System.Windows.Forms.RadioButton();
            this.lblProfileError = new System.Windows.Forms.Label();
            this.grpEncDsc = new System.Windows.Forms.GroupBox();
            this.txtDes = new System.Windows.Forms.TextBox();
            this.txtHeader = new System.Windows.Forms.TextBox();
            this.grpAosNetwork = new System.Windows.Forms.GroupBox();
            this.lblAosPassword = new System.Windows.Forms.Label();
            this.lblAosUserName = new System.Windows.Forms.Label();
            this.lblAosDomain = new System.Windows.Forms.Label();
            this.txtAosPassword = new System.Windows.Forms.TextBox();
            this.txtAosUserName = new System.Windows.Forms.TextBox();
            this.txtAosDomain = new System.Windows.Forms.TextBox();
            this.grpBkp.SuspendLayout();
            this.pnlRentevanBackupLocation.SuspendLayout();
            this.pnlAosBackupLocation.SuspendLayout();
            this.grpRentevanNetwork.SuspendLayout();
            this.grpEnc.SuspendLayout();
            this.grpAosPwd.SuspendLayout();
            this.grpType.SuspendLayout();
            this.grpEncDsc.SuspendLayout();
            this.grpAosNetwork.SuspendLayout();
            this.SuspendLayout();
            // 
            // folderBrowserDialog
            // 
            this.folderBrowserDialog.Description = "Locate the Backup Location from where to restore the Lannoto Configuration";
            this.folderBrowserDialog.ShowNewFolderButton = false;
            // 
            // rdbtnAos
            // 
            this.rdbtnAos.AutoSize = true;
            this.rdbtnAos.BackColor = System.Drawing.SystemColors.Control;
            this.rdbtnAos.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdbtnAos.Location = new System.Drawing.Point(187, 19);
            this.rdbtnAos.Name = "rdbtnAos";
            this.rdbtnAos.Size = new System.Drawing.Size(119, 17);
            this.rdbtnAos.TabIndex = 19;
            this.rdbtnAos.TabStop = true;
            this.rdbtnAos.Text = "&Lannoto Offsite Server";
            this.rdbtnAos.UseVisualStyleBackColor = false;
            this.rdbtnAos.Click += new System.EventHandler(this.rdbtnAos_Clicked);
            // 
            // rdbtnRentevan
            // 
            this.rdbtnRentevan.AutoSize = true;
            this.rdbtnRentevan.BackColor = System.Drawing.SystemColors.Control;
            this.rdbtnRentevan.Checked = true;
            this.rdbtnRentevan.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdbtnRentevan.Location = new System.Drawing.Point(16, 19);
            this.rdbtnRentevan.Name = "rdbtnRentevan";
            this.rdbtnRentevan.Size = new System.Drawing.Size(111, 17);
            this.rdbtnRentevan.TabIndex = 18;
            this.rdbtnRentevan.TabStop = true;
            this.rdbtnRentevan.Text = "&Lannoto VM Backup";
            this.rdbtnRentevan.UseVisualStyleBackColor = false;
            this.rdbtnRentevan.Click += new System.EventHandler(this.rdbtnRentevan_Clicked);
            // 
            // lblSelectionType
            // 
            this.lblSelectionType.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.lblSelectionType.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSelectionType.ForeColor = System.Drawing.Color.Black;
            this.lblSelectionType.Location = new System.Drawing.Point(0, 0);
            this.lblSelectionType.Margin = new System.Windows.Forms.Padding(0);
            this.lblSelectionType.Name = "lblSelectionType";
            this.lblSelectionType.Size = new System.Drawing.Size(880, 55);
            this.lblSelectionType.TabIndex = 17;
            // 
            // grpBkp
            // 
            this.grpBkp.Controls.Add(this.pnlRentevanBackupLocation);
            this.grpBkp.Controls.Add(this.pnlAosBackupLocation);
            this.grpBkp.Controls.Add(this.lblBkNote);
            this.grpBkp.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.grpBkp.Location = new System.Drawing.Point(23, 161);
            this.grpBkp.Name = "grpBkp";
            this.grpBkp.Size = new System.Drawing.Size(832, 128);
            this.grpBkp.TabIndex = 19;
            this.grpBkp.TabStop = false;
            this.grpBkp.Text = " Select backup location to restore Lannoto configuration from  ";
            // 
            // pnlRentevanBackupLocation
            // 
            this.pnlRentevanBackupLocation.Controls.Add(this.lblRentevanBackupLocation);
            this.pnlRentevanBackupLocation.Controls.Add(this.txtRentevanFolder);
            this.pnlRentevanBackupLocation.Controls.Add(this.lblRentevanBkWarning);
            this.pnlRentevanBackupLocation.Controls.Add(this.btnRentevanBrowserFolder);
            this.pnlRentevanBackupLocation.Location = new System.Drawing.Point(16, 37);
            this.pnlRentevanBackupLocation.Name = "pnlRentevanBackupLocation";
            this.pnlRentevanBackupLocation.Size = new System.Drawing.Size(776, 43);
            this.pnlRentevanBackupLocation.TabIndex = 26;
            // 
            // lblRentevanBackupLocation
            // 
            this.lblRentevanBackupLocation.AutoSize = true;
            this.lblRentevanBackupLocation.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRentevanBackupLocation.Location = new System.Drawing.Point(2, 13);
            this.lblRentevanBackupLocation.Name = "lblRentevanBackupLocation";
            this.lblRentevanBackupLocation.Size = new System.Drawing.Size(157, 13);
            this.lblRentevanBackupLocation.TabIndex = 19;
            this.lblRentevanBackupLocation.Text = "&Select RENTEVAN Backup Location:";
            // 
            // txtRentevanFolder
            // 
            this.txtRentevanFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRentevanFolder.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtRentevanFolder.Location = new System.Drawing.Point(192, 7);
            this.txtRentevanFolder.Name = "txtRentevanFolder";
            this.txtRentevanFolder.Size = new System.Drawing.Size(515, 20);
            this.txtRentevanFolder.TabIndex = 20;
            this.txtRentevanFolder.TextChanged += new System.EventHandler(this.txtRentevanFolder_TextChanged);
            // 
            // lblRentevanBkWarning
            // 
            this.lblRentevanBkWarning.AutoSize = true;
            this.lblRentevanBkWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRentevanBkWarning.ForeColor = System.Drawing.Color.Red;
            this.lblRentevanBkWarning.Location = new System.Drawing.Point(189, 28);
            this.lblRentevanBkWarning.Name = "lblRentevanBkWarning";
            this.lblRentevanBkWarning.Size = new System.Drawing.Size(238, 13);
            this.lblRentevanBkWarning.TabIndex = 18;
            this.lblRentevanBkWarning.Text = "Please select an RENTEVAN backup location.";
            this.lblRentevanBkWarning.Visible = false;
            // 
            // btnRentevanBrowserFolder
            // 
            this.btnRentevanBrowserFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRentevanBrowserFolder.Location = new System.Drawing.Point(706, 5);
            this.btnRentevanBrowserFolder.Name = "btnRentevanBrowserFolder";
            this.btnRentevanBrowserFolder.Size = new System.Drawing.Size(43, 23);
            this.btnRentevanBrowserFolder.TabIndex = 21;
            this.btnRentevanBrowserFolder.Text = "...";
            this.btnRentevanBrowserFolder.UseVisualStyleBackColor = true;
            this.btnRentevanBrowserFolder.Click += new System.EventHandler(this.btnRentevanBrowseFolder_Click);
            // 
            // pnlAosBackupLocation
            // 
            this.pnlAosBackupLocation.Controls.Add(this.lblAosBackupLocation);
            this.pnlAosBackupLocation.Controls.Add(this.lblAosBkWarning);
            this.pnlAosBackupLocation.Controls.Add(this.txtAosFolder);
            this.pnlAosBackupLocation.Controls.Add(this.btnAosBrowserFolder);
            this.pnlAosBackupLocation.Enabled = false;
            this.pnlAosBackupLocation.Location = new System.Drawing.Point(16, 81);
            this.pnlAosBackupLocation.Name = "pnlAosBackupLocation";
            this.pnlAosBackupLocation.Size = new System.Drawing.Size(776, 43);
            this.pnlAosBackupLocation.TabIndex = 24;
            // 
            // lblAosBackupLocation
            // 
            this.lblAosBackupLocation.AutoSize = true;
            this.lblAosBackupLocation.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAosBackupLocation.Location = new System.Drawing.Point(1, 10);
            this.lblAosBackupLocation.Name = "lblAosBackupLocation";
            this.lblAosBackupLocation.Size = new System.Drawing.Size(149, 13);
            this.lblAosBackupLocation.TabIndex = 24;
            this.lblAosBackupLocation.Text = "&Select AOS Backup Location:";
            // 
            // lblAosBkWarning
            // 
            this.lblAosBkWarning.AutoSize = true;
            this.lblAosBkWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAosBkWarning.ForeColor = System.Drawing.Color.Red;
            this.lblAosBkWarning.Location = new System.Drawing.Point(189, 29);
            this.lblAosBkWarning.Name = "lblAosBkWarning";
            this.lblAosBkWarning.Size = new System.Drawing.Size(229, 13);
            this.lblAosBkWarning.TabIndex = 25;
            this.lblAosBkWarning.Text = "Please select an AOS backup location.";
            this.lblAosBkWarning.Visible = false;
            // 
            // txtAosFolder
            // 
            this.txtAosFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtAosFolder.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtAosFolder.Location = new System.Drawing.Point(192, 5);
            this.txtAosFolder.Name = "txtAosFolder";
            this.txtAosFolder.Size = new System.Drawing.Size(515, 20);
            this.txtAosFolder.TabIndex = 22;
            this.txtAosFolder.TextChanged += new System.EventHandler(this.txtAosFolder_TextChanged);
            // 
            // btnAosBrowserFolder
            // 
            this.btnAosBrowserFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnAosBrowserFolder.Location = new System.Drawing.Point(706, 3);
            this.btnAosBrowserFolder.Name = "btnAosBrowserFolder";
            this.btnAosBrowserFolder.Size = new System.Drawing.Size(43, 23);
            this.btnAosBrowserFolder.TabIndex = 23;
            this.btnAosBrowserFolder.Text = "...";
            this.btnAosBrowserFolder.UseVisualStyleBackColor = true;
            this.btnAosBrowserFolder.Click += new System.EventHandler(this.btnAosBrowseFolder_Click);
            // 
            // lblBkNote
            // 
            this.lblBkNote.BackColor = System.Drawing.SystemColors.Control;
            this.lblBkNote.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblBkNote.ForeColor = System.Drawing.Color.Black;
            this.lblBkNote.Location = new System.Drawing.Point(15, 20);
            this.lblBkNote.Name = "lblBkNote";
            this.lblBkNote.Size = new System.Drawing.Size(520, 20);
            this.lblBkNote.TabIndex = 18;
            this.lblBkNote.Text = "NOTE: Choose the parent folder containing the LannotoV7 or LannotoV7s folder.";
            // 
            // grpRentevanNetwork
            // 
            this.grpRentevanNetwork.Controls.Add(this.lblRentevanPassword);
            this.grpRentevanNetwork.Controls.Add(this.lblRentevanUserName);
            this.grpRentevanNetwork.Controls.Add(this.lblRentevanDomain);
            this.grpRentevanNetwork.Controls.Add(this.txtRentevanPassword);
            this.grpRentevanNetwork.Controls.Add(this.txtRentevanUserName);
            this.grpRentevanNetwork.Controls.Add(this.txtRentevanDomain);
            this.grpRentevanNetwork.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.grpRentevanNetwork.Location = new System.Drawing.Point(23, 292);
            this.grpRentevanNetwork.Margin = new System.Windows.Forms.Padding(0);
            this.grpRentevanNetwork.Name = "grpRentevanNetwork";
            this.grpRentevanNetwork.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.grpRentevanNetwork.Size = new System.Drawing.Size(416, 120);
            this.grpRentevanNetwork.TabIndex = 20;
            this.grpRentevanNetwork.TabStop = false;
            this.grpRentevanNetwork.Text = "  Specify RENTEVAN network credentials  ";
            // 
            // lblRentevanPassword
            // 
            this.lblRentevanPassword.AutoSize = true;
            this.lblRentevanPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRentevanPassword.Location = new System.Drawing.Point(19, 92);
            this.lblRentevanPassword.Name = "lblRentevanPassword";
            this.lblRentevanPassword.Size = new System.Drawing.Size(56, 13);
            this.lblRentevanPassword.TabIndex = 11;
            this.lblRentevanPassword.Text = "&Password:";
            // 
            // lblRentevanUserName
            // 
            this.lblRentevanUserName.AutoSize = true;
            this.lblRentevanUserName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRentevanUserName.Location = new System.Drawing.Point(19, 60);
            this.lblRentevanUserName.Name = "lblRentevanUserName";
            this.lblRentevanUserName.Size = new System.Drawing.Size(61, 13);
            this.lblRentevanUserName.TabIndex = 9;
            this.lblRentevanUserName.Text = "&User name:";
            // 
            // lblRentevanDomain
            // 
            this.lblRentevanDomain.AutoSize = true;
            this.lblRentevanDomain.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblRentevanDomain.Location = new System.Drawing.Point(19, 28);
            this.lblRentevanDomain.Name = "lblRentevanDomain";
            this.lblRentevanDomain.Size = new System.Drawing.Size(46, 13);
            this.lblRentevanDomain.TabIndex = 7;
            this.lblRentevanDomain.Text = "&Domain:";
            // 
            // txtRentevanPassword
            // 
            this.txtRentevanPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRentevanPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtRentevanPassword.Location = new System.Drawing.Point(123, 88);
            this.txtRentevanPassword.Name = "txtRentevanPassword";
            this.txtRentevanPassword.Size = new System.Drawing.Size(226, 20);
            this.txtRentevanPassword.TabIndex = 12;
            this.txtRentevanPassword.UseSystemPasswordChar = true;
            // 
            // txtRentevanUserName
            // 
            this.txtRentevanUserName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRentevanUserName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtRentevanUserName.Location = new System.Drawing.Point(123, 56);
            this.txtRentevanUserName.Name = "txtRentevanUserName";
            this.txtRentevanUserName.Size = new System.Drawing.Size(226, 20);
            this.txtRentevanUserName.TabIndex = 10;
            // 
            // txtRentevanDomain
            // 
            this.txtRentevanDomain.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtRentevanDomain.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtRentevanDomain.Location = new System.Drawing.Point(123, 24);
            this.txtRentevanDomain.Name = "txtRentevanDomain";
            this.txtRentevanDomain.Size = new System.Drawing.Size(226, 20);
            this.txtRentevanDomain.TabIndex = 8;
            // 
            // grpEnc
            // 
            this.grpEnc.Controls.Add(this.lblEncKeyWarning);
            this.grpEnc.Controls.Add(this.txtConfirmMstrEncKey);
            this.grpEnc.Controls.Add(this.lblConMasterEncKey);
            this.grpEnc.Controls.Add(this.lblMasterEncKey);
            this.grpEnc.Controls.Add(this.txtMstrEncKey);
            this.grpEnc.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.grpEnc.Location = new System.Drawing.Point(23, 416);
            this.grpEnc.Name = "grpEnc";
            this.grpEnc.Size = new System.Drawing.Size(832, 94);
            this.grpEnc.TabIndex = 20;
            this.grpEnc.TabStop = false;
            this.grpEnc.Text = "  Master Encryption Key  ";
            // 
            // lblEncKeyWarning
            // 
            this.lblEncKeyWarning.AutoSize = true;
            this.lblEncKeyWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblEncKeyWarning.ForeColor = System.Drawing.Color.Red;
            this.lblEncKeyWarning.Location = new System.Drawing.Point(220, 72);
            this.lblEncKeyWarning.Name = "lblEncKeyWarning";
            this.lblEncKeyWarning.Size = new System.Drawing.Size(312, 13);
            this.lblEncKeyWarning.TabIndex = 13;
            this.lblEncKeyWarning.Text = "Master encryption key and confirmation do not match.";
            this.lblEncKeyWarning.Visible = false;
            // 
            // txtConfirmMstrEncKey
            // 
            this.txtConfirmMstrEncKey.AccessibleDescription = "Attach Config Restore if AOS";
            this.txtConfirmMstrEncKey.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtConfirmMstrEncKey.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtConfirmMstrEncKey.Location = new System.Drawing.Point(223, 50);
            this.txtConfirmMstrEncKey.Name = "txtConfirmMstrEncKey";
            this.txtConfirmMstrEncKey.Size = new System.Drawing.Size(538, 20);
            this.txtConfirmMstrEncKey.TabIndex = 17;
            this.txtConfirmMstrEncKey.UseSystemPasswordChar = true;
            this.txtConfirmMstrEncKey.TextChanged += new System.EventHandler(this.txtConfirmMstrEncKey_TextChanged);
            // 
            // lblConMasterEncKey
            // 
            this.lblConMasterEncKey.AutoSize = true;
            this.lblConMasterEncKey.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblConMasterEncKey.Location = new System.Drawing.Point(28, 56);
            this.lblConMasterEncKey.Name = "lblConMasterEncKey";
            this.lblConMasterEncKey.Size = new System.Drawing.Size(66, 13);
            this.lblConMasterEncKey.TabIndex = 16;
            this.lblConMasterEncKey.Text = "Confirm Key:";
            // 
            // lblMasterEncKey
            // 
            this.lblMasterEncKey.AutoSize = true;
            this.lblMasterEncKey.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblMasterEncKey.Location = new System.Drawing.Point(28, 24);
            this.lblMasterEncKey.Name = "lblMasterEncKey";
            this.lblMasterEncKey.Size = new System.Drawing.Size(28, 13);
            this.lblMasterEncKey.TabIndex = 14;
            this.lblMasterEncKey.Text = "Key:";
            // 
            // txtMstrEncKey
            // 
            this.txtMstrEncKey.AccessibleDescription = "Attach Config Restore if AOS";
            this.txtMstrEncKey.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMstrEncKey.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtMstrEncKey.Location = new System.Drawing.Point(223, 20);
            this.txtMstrEncKey.Name = "txtMstrEncKey";
            this.txtMstrEncKey.Size = new System.Drawing.Size(538, 20);
            this.txtMstrEncKey.TabIndex = 15;
            this.txtMstrEncKey.UseSystemPasswordChar = true;
            this.txtMstrEncKey.TextChanged += new System.EventHandler(this.txtMstrEncKey_TextChanged);
            // 
            // grpAosPwd
            // 
            this.grpAosPwd.Controls.Add(this.lblAos);
            this.grpAosPwd.Controls.Add(this.lblPwdWarning);
            this.grpAosPwd.Controls.Add(this.lblConfigPassword);
            this.grpAosPwd.Controls.Add(this.lblConConfigPwd);
            this.grpAosPwd.Controls.Add(this.txtConfigPwd);
            this.grpAosPwd.Controls.Add(this.txtConfirmConfigPwd);
            this.grpAosPwd.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.grpAosPwd.Location = new System.Drawing.Point(23, 515);
            this.grpAosPwd.Margin = new System.Windows.Forms.Padding(0);
            this.grpAosPwd.Name = "grpAosPwd";
            this.grpAosPwd.Padding = new System.Windows.Forms.Padding(0);
            this.grpAosPwd.Size = new System.Drawing.Size(832, 119);
            this.grpAosPwd.TabIndex = 17;
            this.grpAosPwd.TabStop = false;
            this.grpAosPwd.Text = "  AOS configuration password  ";
            // 
            // lblAos
            // 
            this.lblAos.BackColor = System.Drawing.SystemColors.Control;
            this.lblAos.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAos.ForeColor = System.Drawing.Color.Black;
            this.lblAos.Location = new System.Drawing.Point(14, 21);
            this.lblAos.Name = "lblAos";
            this.lblAos.Size = new System.Drawing.Size(520, 20);
            this.lblAos.TabIndex = 22;
            this.lblAos.Text = "NOTE: This password is only required if you had chosen to protect the AOS configuration with a password.";
            // 
            // lblPwdWarning
            // 
            this.lblPwdWarning.AutoSize = true;
            this.lblPwdWarning.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblPwdWarning.ForeColor = System.Drawing.Color.Red;
            this.lblPwdWarning.Location = new System.Drawing.Point(217, 100);
            this.lblPwdWarning.Name = "lblPwdWarning";
            this.lblPwdWarning.Size = new System.Drawing.Size(241, 13);
            this.lblPwdWarning.TabIndex = 15;
            this.lblPwdWarning.Text = "&Password and confirmation do not match.";
            this.lblPwdWarning.Visible = false;
            // 
            // lblConfigPassword
            // 
            this.lblConfigPassword.AutoSize = true;
            this.lblConfigPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblConfigPassword.Location = new System.Drawing.Point(25, 46);
            this.lblConfigPassword.Name = "lblConfigPassword";
            this.lblConfigPassword.Size = new System.Drawing.Size(56, 13);
            this.lblConfigPassword.TabIndex = 17;
            this.lblConfigPassword.Text = "&Password:";
            // 
            // lblConConfigPwd
            // 
            this.lblConConfigPwd.AutoSize = true;
            this.lblConConfigPwd.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblConConfigPwd.Location = new System.Drawing.Point(25, 76);
            this.lblConConfigPwd.Name = "lblConConfigPwd";
            this.lblConConfigPwd.Size = new System.Drawing.Size(94, 13);
            this.lblConConfigPwd.TabIndex = 18;
            this.lblConConfigPwd.Text = "&Confirm Password:";
            // 
            // txtConfigPwd
            // 
            this.txtConfigPwd.AccessibleDescription = "Attach Config Restore if AOS";
            this.txtConfigPwd.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtConfigPwd.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtConfigPwd.Location = new System.Drawing.Point(220, 42);
            this.txtConfigPwd.Name = "txtConfigPwd";
            this.txtConfigPwd.Size = new System.Drawing.Size(544, 20);
            this.txtConfigPwd.TabIndex = 16;
            this.txtConfigPwd.UseSystemPasswordChar = true;
            this.txtConfigPwd.TextChanged += new System.EventHandler(this.txtConfigPwd_TextChanged);
            // 
            // txtConfirmConfigPwd
            // 
            this.txtConfirmConfigPwd.AccessibleDescription = "Confirm Attach Config Restore if AOS";
            this.txtConfirmConfigPwd.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtConfirmConfigPwd.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtConfirmConfigPwd.Location = new System.Drawing.Point(220, 76);
            this.txtConfirmConfigPwd.Name = "txtConfirmConfigPwd";
            this.txtConfirmConfigPwd.Size = new System.Drawing.Size(544, 20);
            this.txtConfirmConfigPwd.TabIndex = 19;
            this.txtConfirmConfigPwd.UseSystemPasswordChar = true;
            this.txtConfirmConfigPwd.TextChanged += new System.EventHandler(this.txtConfirmConfigPwd_TextChanged);
            // 
            // grpType
            // 
            this.grpType.Controls.Add(this.rdbtnRentevanAos);
            this.grpType.Controls.Add(this.lblProfileError);
            this.grpType.Controls.Add(this.rdbtnRentevan);
            this.grpType.Controls.Add(this.rdbtnAos);
            this.grpType.Location = new System.Drawing.Point(24, 57);
            this.grpType.Margin = new System.Windows.Forms.Padding(0);
            this.grpType.Name = "grpType";
            this.grpType.Padding = new System.Windows.Forms.Padding(0);
            this.grpType.Size = new System.Drawing.Size(832, 48);
            this.grpType.TabIndex = 21;
            this.grpType.TabStop = false;
            // 
            // rdbtnRentevanAos
            // 
            this.rdbtnRentevanAos.AutoSize = true;
            this.rdbtnRentevanAos.BackColor = System.Drawing.SystemColors.Control;
            this.rdbtnRentevanAos.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rdbtnRentevanAos.Location = new System.Drawing.Point(357, 19);
            this.rdbtnRentevanAos.Name = "rdbtnRentevanAos";
            this.rdbtnRentevanAos.Size = new System.Drawing.Size(254, 17);
            this.rdbtnRentevanAos.TabIndex = 23;
            this.rdbtnRentevanAos.TabStop = true;
            this.rdbtnRentevanAos.Text = "&Both Lannoto VM Backup and Lannoto Offsite Server";
            this.rdbtnRentevanAos.UseVisualStyleBackColor = false;
            this.rdbtnRentevanAos.Click += new System.EventHandler(this.rdbtnRentevanAos_Clicked);
            // 
            // lblProfileError
            // 
            this.lblProfileError.AutoSize = true;
            this.lblProfileError.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblProfileError.ForeColor = System.Drawing.Color.Red;
            this.lblProfileError.Location = new System.Drawing.Point(656, 12);
            this.lblProfileError.Name = "lblProfileError";
            this.lblProfileError.Size = new System.Drawing.Size(55, 13);
            this.lblProfileError.TabIndex = 22;
            this.lblProfileError.Text = "Dynamic";
            this.lblProfileError.Visible = false;
            // 
            // grpEncDsc
            // 
            this.grpEncDsc.Controls.Add(this.txtDes);
            this.grpEncDsc.Location = new System.Drawing.Point(23, 112);
            this.grpEncDsc.Margin = new System.Windows.Forms.Padding(0);
            this.grpEncDsc.Name = "grpEncDsc";
            this.grpEncDsc.Padding = new System.Windows.Forms.Padding(0);
            this.grpEncDsc.Size = new System.Drawing.Size(832, 48);
            this.grpEncDsc.TabIndex = 22;
            this.grpEncDsc.TabStop = false;
            // 
            // txtDes
            // 
            this.txtDes.BackColor = System.Drawing.SystemColors.Control;
            this.txtDes.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtDes.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtDes.Location = new System.Drawing.Point(20, 12);
            this.txtDes.Margin = new System.Windows.Forms.Padding(0);
            this.txtDes.Multiline = true;
            this.txtDes.Name = "txtDes";
            this.txtDes.Size = new System.Drawing.Size(800, 30);
            this.txtDes.TabIndex = 0;
            this.txtDes.Text = resources.GetString("txtDes.Text");
            // 
            // txtHeader
            // 
            this.txtHeader.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtHeader.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtHeader.Location = new System.Drawing.Point(24, 15);
            this.txtHeader.Margin = new System.Windows.Forms.Padding(0);
            this.txtHeader.Name = "txtHeader";
            this.txtHeader.Size = new System.Drawing.Size(496, 19);
            this.txtHeader.TabIndex = 23;
            this.txtHeader.Text = "Specify which Lannoto configuration you would like to import";
            // 
            // grpAosNetwork
            // 
            this.grpAosNetwork.Controls.Add(this.lblAosPassword);
            this.grpAosNetwork.Controls.Add(this.lblAosUserName);
            this.grpAosNetwork.Controls.Add(this.lblAosDomain);
            this.grpAosNetwork.Controls.Add(this.txtAosPassword);
            this.grpAosNetwork.Controls.Add(this.txtAosUserName);
            this.grpAosNetwork.Controls.Add(this.txtAosDomain);
            this.grpAosNetwork.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.grpAosNetwork.Location = new System.Drawing.Point(455, 292);
            this.grpAosNetwork.Margin = new System.Windows.Forms.Padding(0);
            this.grpAosNetwork.Name = "grpAosNetwork";
            this.grpAosNetwork.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.grpAosNetwork.Size = new System.Drawing.Size(401, 120);
            this.grpAosNetwork.TabIndex = 21;
            this.grpAosNetwork.TabStop = false;
            this.grpAosNetwork.Text = "  Specify AOS network credentials  ";
            // 
            // lblAosPassword
            // 
            this.lblAosPassword.AutoSize = true;
            this.lblAosPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAosPassword.Location = new System.Drawing.Point(19, 92);
            this.lblAosPassword.Name = "lblAosPassword";
            this.lblAosPassword.Size = new System.Drawing.Size(56, 13);
            this.lblAosPassword.TabIndex = 11;
            this.lblAosPassword.Text = "&Password:";
            // 
            // lblAosUserName
            // 
            this.lblAosUserName.AutoSize = true;
            this.lblAosUserName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAosUserName.Location = new System.Drawing.Point(19, 60);
            this.lblAosUserName.Name = "lblAosUserName";
            this.lblAosUserName.Size = new System.Drawing.Size(61, 13);
            this.lblAosUserName.TabIndex = 9;
            this.lblAosUserName.Text = "&User name:";
            // 
            // lblAosDomain
            // 
            this.lblAosDomain.AutoSize = true;
            this.lblAosDomain.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAosDomain.Location = new System.Drawing.Point(19, 28);
            this.lblAosDomain.Name = "lblAosDomain";
            this.lblAosDomain.Size = new System.Drawing.Size(46, 13);
            this.lblAosDomain.TabIndex = 7;
            this.lblAosDomain.Text = "&Domain:";
            // 
            // txtAosPassword
            // 
            this.txtAosPassword.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtAosPassword.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtAosPassword.Location = new System.Drawing.Point(123, 88);
            this.txtAosPassword.Name = "txtAosPassword";
            this.txtAosPassword.Size = new System.Drawing.Size(210, 20);
            this.txtAosPassword.TabIndex = 12;
            this.txtAosPassword.UseSystemPasswordChar = true;
            // 
            // txtAosUserName
            // 
            this.txtAosUserName.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtAosUserName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtAosUserName.Location = new System.Drawing.Point(123, 56);
            this.txtAosUserName.Name = "txtAosUserName";
            this.txtAosUserName.Size = new System.Drawing.Size(210, 20);
            this.txtAosUserName.TabIndex = 10;
            // 
            // txtAosDomain
            // 
            this.txtAosDomain.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.txtAosDomain.Font = new System.Drawing.Font("Microsoft Sans Serif", 8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtAosDomain.Location = new System.Drawing.Point(123, 24);
            this.txtAosDomain.Name = "txtAosDomain";
            this.txtAosDomain.Size = new System.Drawing.Size(210, 20);
            this.txtAosDomain.TabIndex = 8;
            // 
            // PopulateAttachConfigParamsControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.grpAosNetwork);
            this.Controls.Add(this.txtHeader);
            this.Controls.Add(this.grpEncDsc);
            this.Controls.Add(this.grpType);
            this.Controls.Add(this.grpAosPwd);
            this.Controls.Add(this.grpEnc);
            this.Controls.Add(this.grpRentevanNetwork);
            this.Controls.Add(this.lblSelectionType);
            this.Controls.Add(this.grpBkp);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "PopulateAttachConfigParamsControl";
            this.Size = new System.Drawing.Size(880, 665);
            this.Load += new System.EventHandler(this.OnLoad);
            this.grpBkp.ResumeLayout(false);
            this.pnlRentevanBackupLocation.ResumeLayout(false);
            this.pnlRentevanBackupLocation.PerformLayout();
            this.pnlAosBackupLocation.ResumeLayout(false);
            this.pnlAosBackupLocation.PerformLayout();
            this.grpRentevanNetwork.ResumeLayout(false);
            this.grpRentevanNetwork.PerformLayout();
            this.grpEnc.ResumeLayout(false);
            this.grpEnc.PerformLayout();
            this.grpAosPwd.ResumeLayout(false);
            this.grpAosPwd.PerformLayout();
            this.grpType.ResumeLayout(false);
            this.grpType.PerformLayout();
            this.grpEncDsc.ResumeLayout(false);
            this.grpEncDsc.PerformLayout();
            this.grpAosNetwork.ResumeLayout(false);
            this.grpAosNetwork.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.FolderBrowserDialog folderBrowserDialog;
        private System.Windows.Forms.RadioButton rdbtnAos;
        private System.Windows.Forms.RadioButton rdbtnRentevan;
        private System.Windows.Forms.Label lblSelectionType;
        private System.Windows.Forms.GroupBox grpBkp;
        private System.Windows.Forms.Label lblRentevanBackupLocation;
        private System.Windows.Forms.TextBox txtRentevanFolder;
        private System.Windows.Forms.Button btnRentevanBrowserFolder;
        private System.Windows.Forms.Label lblBkNote;
        private System.Windows.Forms.GroupBox grpRentevanNetwork;
        private System.Windows.Forms.Label lblRentevanPassword;
        private System.Windows.Forms.Label lblRentevanUserName;
        private System.Windows.Forms.Label lblRentevanDomain;
        private System.Windows.Forms.TextBox txtRentevanPassword;
        private System.Windows.Forms.TextBox txtRentevanUserName;
        private System.Windows.Forms.TextBox txtRentevanDomain;
        private System.Windows.Forms.GroupBox grpEnc;
        private System.Windows.Forms.Label lblEncKeyWarning;
        private System.Windows.Forms.TextBox txtConfirmMstrEncKey;
        private System.Windows.Forms.Label lblConMasterEncKey;
        private System.Windows.Forms.Label lblMasterEncKey;
        private System.Windows.Forms.TextBox txtMstrEncKey;
        private System.Windows.Forms.GroupBox grpAosPwd;
        private System.Windows.Forms.Label lblPwdWarning;
        private System.Windows.Forms.Label lblConfigPassword;
        private System.Windows.Forms.Label lblConConfigPwd;
        private System.Windows.Forms.TextBox txtConfigPwd;
        private System.Windows.Forms.TextBox txtConfirmConfigPwd;
        private System.Windows.Forms.GroupBox grpType;
        private System.Windows.Forms.GroupBox grpEncDsc;
        private System.Windows.Forms.TextBox txtDes;
        private System.Windows.Forms.Label lblRentevanBkWarning;
        private System.Windows.Forms.Label lblAos;
        private System.Windows.Forms.TextBox txtHeader;
        private System.Windows.Forms.Label lblProfileError;
        private System.Windows.Forms.RadioButton rdbtnRentevanAos;
        private System.Windows.Forms.Label lblAosBkWarning;
        private System.Windows.Forms.Label lblAosBackupLocation;
        private System.Windows.Forms.Button btnAosBrowserFolder;
        private System.Windows.Forms.TextBox txtAosFolder;
        private System.Windows.Forms.Panel pnlAosBackupLocation;
        private System.Windows.Forms.Panel pnlRentevanBackupLocation;
        private System.Windows.Forms.GroupBox grpAosNetwork;
        private System.Windows.Forms.Label lblAosPassword;
        private System.Windows.Forms.Label lblAosUserName;
        private System.Windows.Forms.Label lblAosDomain;
        private System.Windows.Forms.TextBox txtAosPassword;
        private System.Windows.Forms.TextBox txtAosUserName;
        private System.Windows.Forms.TextBox txtAosDomain;
    }
}
