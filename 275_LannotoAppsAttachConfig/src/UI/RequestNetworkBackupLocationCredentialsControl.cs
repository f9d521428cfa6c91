/*
 * Shows a step where the user gives a domain, user name and password for a network backup location
 * and tests them before the wizard moves on. OnLoad takes the location from the controller's model
 * and fills the boxes from any credential it already has. Proceed disables the inputs and puts the
 * typed credential on the location. It asks the controller to prepare the location, saves it
 * through the operation environment and then moves to the FixBackupLocationHostLinks stage. Skip
 * moves to the next location index and the same stage without testing or saving anything. The
 * backupLocation field is set only in OnLoad, so Validate, Proceed and Skip rely on the control
 * having loaded.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Apps.AttachConfig.Contracts;
using Lannoto.Apps.AttachConfig.Tools;
using Lannoto.Contracts.Interfaces.Logging;
using System.Reflection;

namespace Lannoto.Apps.AttachConfig.UI
{
    public class RequestNetworkBackupLocationCredentialsControl : UserControl
    {
        private readonly IController controller;
        /// <summary>
        /// Null until OnLoad runs. ValidateData changes its Credential and PopulateModel sends it
        /// back to the operation environment.
        /// </summary>
        private NetworkBackupLocation backupLocation;

        private System.ComponentModel.IContainer components = null;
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

        public RequestNetworkBackupLocationCredentialsControl(IController controller)
        {
            this.controller = controller;
            this.InitializeComponent();

        }

        private void OnLoad(object sender, EventArgs e)
        {
            // The direct cast throws InvalidCastException if the model's location is not a
            // NetworkBackupLocation.
            backupLocation = (NetworkBackupLocation)controller.Model.BackupLocationToFix.BackupLocation;
            lblLocation.Text = backupLocation.ToString();

            if (backupLocation.Credential != null)
            {
                txtDomain.Text = backupLocation.Credential.Domain;
                // The domain comes from the credential's base type, but user name and password
                // need the UserAccountCredential cast.
                txtUserName.Text = ((UserAccountCredential)backupLocation.Credential).Username;
                txtPassword.Text = ((UserAccountCredential)backupLocation.Credential).Password;
            }

            txtPassword.Focus();
        }

        private void btnProceed_Click(object sender, EventArgs e)
        {
            try
            {
                // The three inputs are disabled, and Update repaints them at once, before the
                // validation call runs on the UI thread.
                Control[] c = { txtDomain, txtUserName, txtPassword };
                FormsHelper.EnableControls(c, false);
                this.Update();

                if (ValidateData())
                {
                    PopulateModel();

                    controller.SetStage(Stage.FixBackupLocationHostLinks);
                }
                else
                {
                    // Only a failed validation turns the inputs back on. On success the stage
                    // change replaces this control.
                    FormsHelper.EnableControls(c, true);
                }
            }
            catch (Exception Ex)
            {
                // ValidateData catches its own errors, so what arrives here comes from
                // PopulateModel or SetStage and is handed to the controller's Error property.
                controller.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Error populating", Ex);
                controller.Error = Ex;
            }
        }

        /// <summary>
        /// Unlike a UI check, a successful call leaves the new credential on backupLocation.
        /// </summary>
        public bool Validate()
        {
            return ValidateData();
        }

        private bool ValidateData()
        {
            // check if we have working creds, if we do, use them
            NetworkCredential cred = backupLocation.Credential;
            try
            {
                // The credential is put on the location before PrepareBackupLocation so that the
                // call uses the typed values. If the call returns without throwing, they stay
                // there.
                backupLocation.Credential = new NetworkCredential(string.Empty, txtUserName.Text, txtPassword.Text, txtDomain.Text);
                controller.PrepareBackupLocation(backupLocation, null);
                return true;
            }
            catch (Exception Ex)
            {
                // error, cancel.
                controller.Logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), Ex);
                MessageBox.Show(this.ParentForm, "Failed to connect to backup location: " + Ex.Message, 
                    this.ParentForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Focus returns to the domain box, the first of the three inputs.
                txtDomain.Select();
                // The earlier credential is restored, so a failed attempt leaves the location as
                // it was.
                backupLocation.Credential = cred;
                return false;
            }
        }

        private void PopulateModel()
        {
            // The model's AOSPresent flag is passed along with the updated location.
            controller.OperationEnvironment.UpdateBackupLocation(backupLocation, controller.Model.AOSPresent);
                
        }

        private void btnSkip_Click(object sender, EventArgs e)
        {
            controller.Logger.Trace(this, MethodInfo.GetCurrentMethod(), string.Format("Skipping {0}", backupLocation));
            // Moving the index past this location means that re-entering the stage works on the
            // next location to fix.
            controller.Model.BackupLocationToFixIndex++;
            controller.SetStage(Stage.FixBackupLocationHostLinks);
        }

        public void Skip()
        {
            // Skip and Proceed pass null sender and arguments, which neither handler reads.
            btnSkip_Click(null, null);
        }

        public void Proceed()
        {
            btnProceed_Click(null, null);
        }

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
            this.lblPassword = new Label();
            this.lblUserName = new Label();
            this.lblDomain = new Label();
            this.txtPassword = new TextBox();
            this.txtUserName = new TextBox();
            this.txtDomain = new TextBox();
            this.lblLocationLabel = new Label();
            this.lblLocation = new TextBox();
            this.pnlRqNetCrdHeader = new Panel();
            this.lblHeading = new Label();
            this.pnlRqNetCrd = new Panel();
            this.pnlRqNetCrdHeader.SuspendLayout();
            this.pnlRqNetCrd.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblPassword
            // 
            this.lblPassword.AutoSize = true;
            this.lblPassword.Location = new Point(8, 149);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new Size(71, 16);
            this.lblPassword.TabIndex = 7;
            this.lblPassword.Text = "&Password:";
            // 
            // lblUserName
            // 
            this.lblUserName.AutoSize = true;
            this.lblUserName.Location = new Point(8, 109);
            this.lblUserName.Name = "lblUserName";
            this.lblUserName.Size = new Size(77, 16);
            this.lblUserName.TabIndex = 5;
            this.lblUserName.Text = "&User name:";
            // 
            // lblDomain
            // 
            this.lblDomain.AutoSize = true;
            this.lblDomain.Location = new Point(8, 69);
            this.lblDomain.Name = "lblDomain";
            this.lblDomain.Size = new Size(58, 16);
            this.lblDomain.TabIndex = 3;
            this.lblDomain.Text = "&Domain:";
            // 
            // txtPassword
            // 
            this.txtPassword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtPassword.Location = new Point(124, 146);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new Size(663, 22);
            this.txtPassword.TabIndex = 8;
            this.txtPassword.UseSystemPasswordChar = true;
            // 
            // txtUserName
            // 
            this.txtUserName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtUserName.Location = new Point(124, 106);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new Size(663, 22);
            this.txtUserName.TabIndex = 6;
            // 
            // txtDomain
            // 
            this.txtDomain.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtDomain.Location = new Point(124, 66);
            this.txtDomain.Name = "txtDomain";
            this.txtDomain.Size = new Size(663, 22);
            this.txtDomain.TabIndex = 4;
            // 
            // lblLocationLabel
            // 
            this.lblLocationLabel.AutoSize = true;
            this.lblLocationLabel.Location = new Point(8, 26);
            this.lblLocationLabel.Margin = new Padding(0);
            this.lblLocationLabel.Name = "lblLocationLabel";
            this.lblLocationLabel.Size = new Size(62, 16);
            this.lblLocationLabel.TabIndex = 1;
            this.lblLocationLabel.Text = "Location:";
            // 
            // lblLocation
            // 
            this.lblLocation.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.lblLocation.BorderStyle = BorderStyle.None;
            this.lblLocation.Location = new Point(124, 26);
            this.lblLocation.Name = "lblLocation";
            this.lblLocation.ReadOnly = true;
            this.lblLocation.Size = new Size(663, 15);
            this.lblLocation.TabIndex = 2;
            this.lblLocation.TabStop = false;
            // 
            // pnlRqNetCrdHeader
            // 
            this.pnlRqNetCrdHeader.BackColor = SystemColors.ControlLightLight;
            this.pnlRqNetCrdHeader.BackgroundImageLayout = ImageLayout.None;
            this.pnlRqNetCrdHeader.Controls.Add(this.lblHeading);
            this.pnlRqNetCrdHeader.Location = new Point(0, 0);
            this.pnlRqNetCrdHeader.Margin = new Padding(0);
            this.pnlRqNetCrdHeader.Name = "pnlRqNetCrdHeader";
            this.pnlRqNetCrdHeader.Size = new Size(880, 55);
            this.pnlRqNetCrdHeader.TabIndex = 9;
            // 
            // lblHeading
            // 
            this.lblHeading.AutoSize = true;
            this.lblHeading.BackColor = SystemColors.ControlLightLight;
            this.lblHeading.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblHeading.Location = new Point(24, 15);
            this.lblHeading.Name = "lblHeading";
            this.lblHeading.Size = new Size(322, 20);
            this.lblHeading.TabIndex = 2;
            this.lblHeading.Text = "Supply credentials for Backup Location";
            // 
            // pnlRqNetCrd
            // 
            this.pnlRqNetCrd.Controls.Add(this.lblLocationLabel);
            this.pnlRqNetCrd.Controls.Add(this.lblLocation);
            this.pnlRqNetCrd.Controls.Add(this.lblPassword);
            this.pnlRqNetCrd.Controls.Add(this.lblDomain);
            this.pnlRqNetCrd.Controls.Add(this.lblUserName);
            this.pnlRqNetCrd.Controls.Add(this.txtDomain);
            this.pnlRqNetCrd.Controls.Add(this.txtUserName);
            this.pnlRqNetCrd.Controls.Add(this.txtPassword);
            this.pnlRqNetCrd.Location = new Point(20, 60);
            this.pnlRqNetCrd.Name = "pnlRqNetCrd";
            this.pnlRqNetCrd.Size = new Size(816, 470);
            this.pnlRqNetCrd.TabIndex = 10;
            // 
            // RequestNetworkBackupLocationCredentialsControl
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.pnlRqNetCrdHeader);
            this.Controls.Add(this.pnlRqNetCrd);
            this.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new Padding(0);
            this.Name = "RequestNetworkBackupLocationCredentialsControl";
            this.Size = new Size(880, 604);
            this.Load += new EventHandler(this.OnLoad);
            this.pnlRqNetCrdHeader.ResumeLayout(false);
            this.pnlRqNetCrdHeader.PerformLayout();
            this.pnlRqNetCrd.ResumeLayout(false);
            this.pnlRqNetCrd.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
