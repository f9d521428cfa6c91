/*
 * Asks for domain, user name and password for the network backup location that the controller's
 * model marks as the one to fix. On load it shows the location and any credential it already
 * holds. Proceeding tries the typed credential through the controller's PrepareBackupLocation.
 * Only if that call returns without throwing is the location saved through the operation
 * environment and the wizard moved to the host-links stage. Skipping advances the model's index of
 * locations to fix without saving anything. Proceed and Skip let outside code drive the same paths
 * as the buttons.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Lannoto.Apps.AttachConfig.Contracts;
using Lannoto.Apps.AttachConfig.Tools;
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Apps.AttachConfig.UI {
    public class RequestNetworkBackupLocationCredentialsControl : UserControl{
        private readonly IController controller;
        private NetworkBackupLocation backupLocation;

        private IContainer components;
        private Label lblPassword;
        private Label lblUserName;
        private Label lblDomain;
        private TextBox txtPassword;
        private TextBox txtUserName;
        private TextBox txtDomain;
        private Label lblLocationLabel;
        private TextBox lblLocation;
        private Panel pnlRqNetCrdHeader;
        private Panel pnlRqNetCrd;
        private Label lblHeading;

        public RequestNetworkBackupLocationCredentialsControl(IController controller) {
            this.controller = controller;
            InitializeComponent();
        }

        private void OnLoad( object sender, EventArgs e) {
            // The cast requires the location to fix to be a NetworkBackupLocation, or it throws
            // InvalidCastException. This is the only place backupLocation is set, so validation
            // needs the Load event to have run first.
            backupLocation = (NetworkBackupLocation) controller.Model.BackupLocationToFix.BackupLocation;
            lblLocation.Text = backupLocation.ToString();

            if( backupLocation.Credential != null) {
                txtDomain.Text = backupLocation.Credential.Domain;
                txtUserName.Text = backupLocation.Credential.Username;
                txtPassword.Text = backupLocation.Credential.Password;
            }
            txtPassword.Focus();
        }

        private void btnProceed_Click(object sender, EventArgs e) {
            try {
                var controlsToBlock = new Control[] { txtDomain, txtUserName, txtPassword };
                controlsToBlock.EnableControls(false);
                // Update repaints at once, so the blocked fields show before the connection
                // attempt runs on the UI thread.
                Update();

                // ValidateData leaves the new credential on backupLocation when it succeeds, so it
                // must run before PopulateModel saves the location.
                if ( ValidateData()) {
                    PopulateModel();
                    controller.SetStage( Stage.FixBackupLocationHostLinks);
                }
                else {
                    controlsToBlock.EnableControls( true);
                }

            } catch (Exception ex) {
                controller.Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "Error populating", ex);
                controller.Error = ex;
             }
        }

        public bool Validate() {
            return ValidateData();
        }

        private bool ValidateData() {
            // The prior credential is kept so that a failed attempt restores it and leaves the
            // location as it was.
            var oldCredential = backupLocation.Credential;
            try {
                backupLocation.Credential = new NetworkCredential("", txtUserName.Text, txtPassword.Text, txtDomain.Text);
                // Success means only that this call did not throw. Any exception counts as a
                // failed connection, and its message is shown to the user.
                controller.PrepareBackupLocation(backupLocation, null);
                return true;
            }
            catch (Exception ex) {
                controller.Logger.TraceWarning(this, System.Reflection.MethodBase.GetCurrentMethod(), ex);
                MessageBox.Show(ParentForm, $"Failed to connect to backup location: {ex.Message}", ParentForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtDomain.Select();
                backupLocation.Credential = oldCredential;
                return false;
            }
        }

        private void PopulateModel() {
            controller.OperationEnvironment.UpdateBackupLocation( backupLocation, controller.Model.AOSPresent);
        }

        private void btnSkip_Click(object sender, EventArgs e) {
            controller.Logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), $"Skipping {backupLocation}");
            controller.Model.BackupLocationToFixIndex++;
            controller.SetStage(Stage.FixBackupLocationHostLinks);
        }

        public void Skip() {
            btnSkip_Click(null, null);
        }

        public void Proceed() {
            btnProceed_Click(null, null);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            lblPassword = new Label();
            lblUserName = new Label();
            lblDomain = new Label();
            txtPassword = new TextBox();
            txtUserName = new TextBox();
            txtDomain = new TextBox();
            lblLocationLabel = new Label();
            lblLocation = new TextBox();
            pnlRqNetCrdHeader = new Panel();
            lblHeading = new Label();
            pnlRqNetCrd = new Panel();
            pnlRqNetCrdHeader.SuspendLayout();
            pnlRqNetCrd.SuspendLayout();
            SuspendLayout();
            //
            // lblPassword
            //
            lblPassword.AutoSize = true;
            lblPassword.Location = new Point(8, 149);
            lblPassword.Name = "lblPassword";
            lblPassword.Size = new Size(71, 16);
            lblPassword.TabIndex = 7;
            lblPassword.Text = "&Password:";
            //
            // lblUserName
            //
            lblUserName.AutoSize = true;
            lblUserName.Location = new Point(8, 109);
            lblUserName.Name = "lblUserName";
            lblUserName.Size = new Size(77, 16);
            lblUserName.TabIndex = 5;
            lblUserName.Text = "&User name:";
            //
            // lblDomain
            //
            lblDomain.AutoSize = true;
            lblDomain.Location = new Point(8, 69);
            lblDomain.Name = "lblDomain";
            lblDomain.Size = new Size(58, 16);
            lblDomain.TabIndex = 3;
            lblDomain.Text = "&Domain:";
            //
            // txtPassword
            //
            txtPassword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtPassword.Location = new Point(124, 146);
            txtPassword.Name = "txtPassword";
            txtPassword.Size = new Size(663, 22);
            txtPassword.TabIndex = 8;
            txtPassword.UseSystemPasswordChar = true;
            //
            // txtUserName
            //
            txtUserName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtUserName.Location = new Point(124, 106);
            txtUserName.Name = "txtUserName";
            txtUserName.Size = new Size(663, 22);
            txtUserName.TabIndex = 6;
            //
            // txtDomain
            //
            txtDomain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtDomain.Location = new Point(124, 66);
            txtDomain.Name = "txtDomain";
            txtDomain.Size = new Size(663, 22);
            txtDomain.TabIndex = 4;
            //
            // lblLocationLabel
            //
            lblLocationLabel.AutoSize = true;
            lblLocationLabel.Location = new Point(8, 26);
            lblLocationLabel.Margin = new Padding(0);
            lblLocationLabel.Name = "lblLocationLabel";
            lblLocationLabel.Size = new Size(62, 16);
            lblLocationLabel.TabIndex = 1;
            lblLocationLabel.Text = "Location:";
            //
            // lblLocation
            //
            lblLocation.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblLocation.BorderStyle = BorderStyle.None;
            lblLocation.Location = new Point(124, 26);
            lblLocation.Name = "lblLocation";
            lblLocation.ReadOnly = true;
            lblLocation.Size = new Size(663, 15);
            lblLocation.TabIndex = 2;
            lblLocation.TabStop = false;
            //
            // pnlRqNetCrdHeader
            //
            pnlRqNetCrdHeader.BackColor = SystemColors.ControlLightLight;
            pnlRqNetCrdHeader.BackgroundImageLayout = ImageLayout.None;
            pnlRqNetCrdHeader.Controls.Add(lblHeading);
            pnlRqNetCrdHeader.Location = new Point(0, 0);
            pnlRqNetCrdHeader.Margin = new Padding(0);
            pnlRqNetCrdHeader.Name = "pnlRqNetCrdHeader";
            pnlRqNetCrdHeader.Size = new Size(880, 55);
            pnlRqNetCrdHeader.TabIndex = 9;
            //
            // lblHeading
            //
            lblHeading.AutoSize = true;
            lblHeading.BackColor = SystemColors.ControlLightLight;
            lblHeading.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblHeading.Location = new Point(24, 15);
            lblHeading.Name = "lblHeading";
            lblHeading.Size = new Size(322, 20);
            lblHeading.TabIndex = 2;
            lblHeading.Text = "Supply credentials for Backup Location";
            //
            // pnlRqNetCrd
            //
            pnlRqNetCrd.Controls.Add(lblLocationLabel);
            pnlRqNetCrd.Controls.Add(lblLocation);
            pnlRqNetCrd.Controls.Add(lblPassword);
            pnlRqNetCrd.Controls.Add(lblDomain);
            pnlRqNetCrd.Controls.Add(lblUserName);
            pnlRqNetCrd.Controls.Add(txtDomain);
            pnlRqNetCrd.Controls.Add(txtUserName);
            pnlRqNetCrd.Controls.Add(txtPassword);
            pnlRqNetCrd.Location = new Point(20, 60);
            pnlRqNetCrd.Name = "pnlRqNetCrd";
            pnlRqNetCrd.Size = new Size(816, 470);
            pnlRqNetCrd.TabIndex = 10;
            //
            // RequestNetworkBackupLocationCredentialsControl
            //
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(pnlRqNetCrdHeader);
            Controls.Add(pnlRqNetCrd);
            Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            Margin = new Padding(0);
            Name = "RequestNetworkBackupLocationCredentialsControl";
            Size = new Size(880, 604);
            Load += new EventHandler(OnLoad);
            pnlRqNetCrdHeader.ResumeLayout(false);
            pnlRqNetCrdHeader.PerformLayout();
            pnlRqNetCrd.ResumeLayout(false);
            pnlRqNetCrd.PerformLayout();
            ResumeLayout(false);
        }
    }
}
