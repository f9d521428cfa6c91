/*
 * A wizard page that gathers what a configuration restore needs: which mode to restore (the
 * RENTEVAN radio, AOS alone, or both), the backup folders, network credentials for UNC folders,
 * the master encryption key and the AOS configuration password. Radio clicks switch which panels
 * are enabled, clear every input and re-run the profile check, while text-change handlers keep the
 * warning labels and credential groups in step as the user types. Validate is the gate the host
 * calls: it checks the inputs in a fixed order, asks for confirmation, stops services, and then
 * turns each selected folder into a backup location stored on the controller's model. Proceed then
 * moves the controller on to the next stage.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Apps.AttachConfig.Contracts;
using Lannoto.Apps.AttachConfig.Tools;
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Lannoto.Apps.AttachConfig.UI
{
    public partial class PopulateAttachConfigParamsControl : UserControl
    {
        /// <summary>
        /// Supplies the logger, the model that receives the results, the environment checks for
        /// profiles and the stage and abort calls.
        /// </summary>
        readonly IController controller;

        public PopulateAttachConfigParamsControl(IController controller)
        {
            this.controller = controller;
            InitializeComponent();
        }

        /// <summary>
        /// A null folder counts as empty. Only a path beginning with two backslashes, such as
        /// \\server\share, needs credentials; C:\Backups does not.
        /// </summary>
        private static bool RequiresNetworkCredentials(string folder)
        {
            folder = folder ?? string.Empty;
            return folder.StartsWith(@"\\");
        }

        /// <summary>
        /// Opens the shared dialog at the current RENTEVAN folder when one is typed, and writes the
        /// choice back only on OK, which fires txtRentevanFolder_TextChanged.
        /// </summary>
        private void btnRentevanBrowseFolder_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtRentevanFolder.Text))
            {
                folderBrowserDialog.SelectedPath = txtRentevanFolder.Text;
            }

            if (folderBrowserDialog.ShowDialog(ParentForm) == DialogResult.OK)
            {
                txtRentevanFolder.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// Same as the RENTEVAN browse handler, but reads and writes the AOS folder box.
        /// </summary>
        private void btnAosBrowseFolder_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtAosFolder.Text))
            {
                folderBrowserDialog.SelectedPath = txtAosFolder.Text;
            }

            if (folderBrowserDialog.ShowDialog(ParentForm) == DialogResult.OK)
            {
                txtAosFolder.Text = folderBrowserDialog.SelectedPath;
            }
        }

        /// <summary>
        /// The credential groups and the AOS password group start disabled; typing a UNC folder or
        /// choosing an AOS mode enables them later.
        /// </summary>
        private void OnLoad(object sender, EventArgs e)
        {
            grpEncDsc.Paint += new PaintEventHandler(CustomEncDesGrpBox);
            grpRentevanNetwork.Enabled = false;
            grpAosNetwork.Enabled = false;
            grpAosPwd.Enabled = false;
            txtDes.ReadOnly = true;
            txtDes.ForeColor = ColorTranslator.FromHtml("#428BCA");
            txtDes.BackColor = ColorTranslator.FromHtml("#F6FBFD");
            // Splits the controller's message after each '.', '!' or '?' that is followed by
            // whitespace, so "Profile missing. Install it!" shows as two lines.
            lblProfileError.Text = String.Join(Environment.NewLine, Regex.Split(controller.ProfileMissingMessage, @"(?<=[\.!\?])\s+"));
            // Sets the profile error for the default mode, the RENTEVAN radio, which the designer
            // checks.
            PreCheckValidation();
        }

        /// <summary>
        /// Returns a NetworkBackupLocation for UNC paths and a LocalBackupLocation for anything
        /// else; isAos picks which credential boxes are read.
        /// </summary>
        private BackupLocation CreateBackupLocation(TextBox txtFolder, bool isAos)
        {
            controller.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Folder: " + txtFolder.Text);

            if (PopulateAttachConfigParamsControl.RequiresNetworkCredentials(txtFolder.Text))
            {
                controller.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Creating network backup location");
                string username, password, domain;
                if (isAos)
                {
                    username = txtAosUserName.Text;
                    password = txtAosPassword.Text;
                    domain = txtAosDomain.Text;
                }
                else
                {
                    username = txtRentevanUserName.Text;
                    password = txtRentevanPassword.Text;
                    domain = txtRentevanDomain.Text;
                }
                return new NetworkBackupLocation
                {
                    UncPath = txtFolder.Text,
                    Credential = new NetworkCredential("configrestoretool", username, password, domain)
                };
            }
    
            controller.Logger.Trace(this, MethodInfo.GetCurrentMethod(),
                    "Creating backup location");

            // Path.GetFullPath resolves a relative folder against the current directory before the
            // root is taken from it.
            string path = BasicPathOps.AddSlash(Path.GetFullPath(txtFolder.Text));
            controller.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Folder: " + path);

            string drive = Path.GetPathRoot(path);
            controller.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Drive:  " + drive);

            // X8 gives the serial as eight uppercase hex digits with zero padding, so 0x1A2B
            // becomes 00001A2B.
            string serial = LocalDrive.GetVolumeSerialNumber(drive).ToString("X8");
            controller.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Serial: " + serial);

            var loc = new LocalBackupLocation
            {
                Description = path,
                DeviceId = BasicPathOps.RemoveSlash(Path.GetPathRoot(path)),
                VolumeSerialNumber = serial
            };

            // Directory is the path with DeviceId removed and its leading separators trimmed; if
            // DeviceId came out as D: for D:\Backups\, Directory would be Backups\.
            loc.Directory = path.Substring(loc.DeviceId.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            return loc;
        }

        /// <summary>
        /// Only advances the stage, so the host must call Validate first to fill the model.
        /// </summary>
        public void Proceed()
        {
            controller.SetStage(Stage.PopulateInstallations);
        }

        /// <summary>
        /// Returns false with the matching warning shown when a check fails; any exception after
        /// that is logged, focus goes to the RENTEVAN folder, and it is rethrown as
        /// InvalidDataException carrying the parent form's title.
        /// </summary>
        public bool Validate()
        {
            try
            {
                if (lblProfileError.Visible)
                {
                    return false;
                }
                // The non-short-circuit | runs both folder checks, so both warnings can appear
                // together.
                if (!IsValidRentevanFolder() | !IsValidAosFolder())
                {
                    return false;
                }

                if (!IsValidMasterEncKey())
                {
                    return false;
                }

                if (!IsValidRestorePasswd())
                {
                    return false;
                }

                // Shows the confirmation before services are stopped and before any backup
                // location is prepared.
                ProceedConfirmationForm();

                controller.StopLannotoServices();
                // Each selected mode fills its own backup location in the model. The combined mode
                // prepares RENTEVAN first, then AOS.
                if (rdbtnRentevan.Checked)
                {
                    ValidateFolderAndPrepare(txtRentevanFolder, false);
                }
                if (rdbtnAos.Checked)
                {
                    ValidateFolderAndPrepare(txtAosFolder, true);
                }
                if (rdbtnRentevanAos.Checked)
                {
                    ValidateFolderAndPrepare(txtRentevanFolder, false);
                    ValidateFolderAndPrepare(txtAosFolder, true);
                }
                PopulateModel();

                return true;
            }
            catch (Exception ex)
            {
                controller.Logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), ex);
                txtRentevanFolder.Select();
                throw new InvalidDataException("Invalid folder: " + ParentForm.Text, ex);
            }
        }

        /// <summary>
        /// Builds the location, has the controller prepare it with a null second argument, and then
        /// stores it in the AOS or RENTEVAN slot of the model.
        /// </summary>
        private void ValidateFolderAndPrepare(TextBox textFolder, bool isAos)
        {
            string folder = textFolder.Text;
            controller.Logger.Trace(this, MethodInfo.GetCurrentMethod(), "Validating folder: " + folder);

            var loc = CreateBackupLocation(textFolder, isAos); 

            controller.PrepareBackupLocation(loc, null);

            if (isAos)
            {
                controller.Model.AosBackupLocation = loc;
            }
            else
            {
                controller.Model.RentevanBackupLocation = loc;
            }
        }

        /// <summary>
        /// The prompt appears only when a master key has been typed; any answer whose name does not
        /// contain OK calls controller.Abort.
        /// </summary>
        private void ProceedConfirmationForm()
        {
            if (!String.IsNullOrEmpty(this.txtMstrEncKey.Text))
            {
                string confirmationBoxtext = "Before proceeding with the Attach Config Import operation, please ensure that the same Master Encryption Key that was set when the configuration files were backed up has been entered. You will not be asked for the Master Encryption key at a later stage, are you sure you'd like to proceed?";
                string confirmationBoxCaption = "Confirmation";
                var confirmationBoxResults = MessageBox.Show(confirmationBoxtext,
                                confirmationBoxCaption, MessageBoxButtons.OKCancel);
                if (!confirmationBoxResults.ToString().Contains("OK"))
                {
                    controller.Abort();
                }
            }
        }

        /// <summary>
        /// Copies the raw texts; in RENTEVAN-only mode the cleared, disabled password box puts an
        /// empty string here.
        /// </summary>
        private void PopulateModel()
        {
            controller.Model.AttachConfigRestorePassword = txtConfigPwd.Text;
            controller.Model.MasterEncryptionKey = txtMstrEncKey.Text;
        }

        /// <summary>
        /// Clearing the text, as ResetFields does, yields false and so disables the credentials
        /// group again.
        /// </summary>
        private void txtRentevanFolder_TextChanged(object sender, EventArgs e)
        {
            lblRentevanBkWarning.Visible = false;
            var showNetworkCrendentials = RequiresNetworkCredentials(txtRentevanFolder.Text);
            if (grpRentevanNetwork.Enabled != showNetworkCrendentials)
            {
                grpRentevanNetwork.Enabled = showNetworkCrendentials;
            }
        }

        private void txtAosFolder_TextChanged(object sender, EventArgs e)
        {
            lblAosBkWarning.Visible = false;
            var showNetworkCrendentials = RequiresNetworkCredentials(txtAosFolder.Text);
            if (grpAosNetwork.Enabled != showNetworkCrendentials)
            {
                grpAosNetwork.Enabled = showNetworkCrendentials;
            }
        }

        private bool IsValidMasterEncKey()
        {
            // A key mismatch only blocks when an RENTEVAN restore is selected. For AOS-only the
            // mismatch is ignored and the warning is cleared.
            if (txtConfirmMstrEncKey.Text != txtMstrEncKey.Text)
            {
                if (rdbtnRentevan.Checked || rdbtnRentevanAos.Checked)
                {
                    lblEncKeyWarning.Visible = true;
                    return false;
                }
            }
            lblEncKeyWarning.Visible = false;
            return true;
        }


        /// <summary>
        /// An empty folder fails only while its panel is enabled, so the folder of a mode that is
        /// not selected is never demanded.
        /// </summary>
        private bool IsValidRentevanFolder()
        {
            if (string.IsNullOrEmpty(txtRentevanFolder.Text) && pnlRentevanBackupLocation.Enabled)
            {
                lblRentevanBkWarning.Visible = true;
                return false;
            }
            return true;
        }

        private bool IsValidAosFolder()
        {
            if (string.IsNullOrEmpty(txtAosFolder.Text) && pnlAosBackupLocation.Enabled)
            {
                lblAosBkWarning.Visible = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Runs in every mode, and both boxes are emptied on each mode change, so outside the AOS
        /// modes they match and pass.
        /// </summary>
        private bool IsValidRestorePasswd()
        {
            if (txtConfirmConfigPwd.Text != txtConfigPwd.Text)
            {
                lblPwdWarning.Visible = true;
                return false;
            }
            lblPwdWarning.Visible = false;
            return true;
        }

        /// <summary>
        /// Setting the other radios false by hand keeps exactly one mode checked; the other two
        /// mode handlers do the same for their own radios.
        /// </summary>
        private void rdbtnRentevan_Clicked(object sender, EventArgs e)
        {
            rdbtnAos.Checked = false;
            rdbtnRentevanAos.Checked = false;
            grpEnc.Enabled = true;
            grpEncDsc.Enabled = true;
            grpAosPwd.Enabled = false;
            pnlAosBackupLocation.Enabled = false;
            pnlRentevanBackupLocation.Enabled = true;
            // Runs after the panels are switched, so the cleared folders and keys are empty when
            // PreCheckValidation decides the profile error.
            ResetFields();
            PreCheckValidation();
        }

        private void rdbtnAos_Clicked(object sender, EventArgs e)
        {
            rdbtnRentevan.Checked = false;
            rdbtnRentevanAos.Checked = false;
            grpEnc.Enabled = false;
            grpEncDsc.Enabled = false;
            grpAosPwd.Enabled = true;
            pnlRentevanBackupLocation.Enabled = false;
            pnlAosBackupLocation.Enabled = true;
            ResetFields();
            PreCheckValidation();
        }

        private void rdbtnRentevanAos_Clicked(object sender, EventArgs e)
        {
            rdbtnRentevan.Checked = false;
            rdbtnAos.Checked = false;
            grpEnc.Enabled = true;
            grpEncDsc.Enabled = true;
            grpAosPwd.Enabled = true;
            pnlRentevanBackupLocation.Enabled = true;
            pnlAosBackupLocation.Enabled = true;
            ResetFields();
            PreCheckValidation();
        }

        /// <summary>
        /// Each assignment that changes a box fires its TextChanged handler: clearing the folders
        /// disables their credential groups, and clearing the passwords one by one can show the
        /// mismatch warning briefly until the confirm box is empty too.
        /// </summary>
        private void ResetFields()
        {
            txtRentevanFolder.Text = string.Empty;
            txtAosFolder.Text = string.Empty;
            txtConfigPwd.Text = string.Empty;
            txtConfirmConfigPwd.Text = string.Empty;
            txtMstrEncKey.Text = string.Empty;
            txtConfirmMstrEncKey.Text = string.Empty;
            lblEncKeyWarning.Visible = false;
            lblRentevanBkWarning.Visible = false;
            lblAosBkWarning.Visible = false;
        }

        /// <summary>
        /// The label's visibility is what Validate reads first, so this must run after every mode
        /// change.
        /// </summary>
        private void PreCheckValidation()
        {
            // RENTEVAN, alone or combined, needs both the backup profile and the offsite server
            // profile. AOS alone needs only the offsite server profile.
            if (rdbtnRentevan.Checked || rdbtnRentevanAos.Checked)
            {
                lblProfileError.Visible = !controller.OperationEnvironment.IsLannotoBackupProfileExists() ||
                                          !controller.OperationEnvironment.IsLannotoOffsiteServerProfileExists();
            }
            else
            {
                lblProfileError.Visible = !controller.OperationEnvironment.IsLannotoOffsiteServerProfileExists();
            }

        }

        private void txtMstrEncKey_TextChanged(object sender, EventArgs e)
        {
            IsValidMasterEncKey();
        }

        private void txtConfirmMstrEncKey_TextChanged(object sender, EventArgs e)
        {
            IsValidMasterEncKey();
        }

        private void txtConfigPwd_TextChanged(object sender, EventArgs e)
        {
            IsValidRestorePasswd();
        }

        private void txtConfirmConfigPwd_TextChanged(object sender, EventArgs e)
        {
            IsValidRestorePasswd();
        }

        /// <summary>
        /// Paints the description group in muted colours in AOS-only mode and in blue tones
        /// otherwise. A default pen is 1 wide, so for the 832x48 designer size the fill covers
        /// (1,1,831,44) and the border is drawn at (0,0,831,44).
        /// </summary>
        private void CustomEncDesGrpBox(object sender, PaintEventArgs p)
        {
            SolidBrush boxBrush = new SolidBrush(ColorTranslator.FromHtml(rdbtnAos.Checked ? "buttonface" : "#F6FBFD")); 
            Pen borderline = new Pen(ColorTranslator.FromHtml(rdbtnAos.Checked ? "lightgray" : "#428BCA"));
            int borderWidth = Convert.ToInt32(borderline.Width);
            GroupBox senderBox = (GroupBox)sender;
            p.Graphics.Clear(SystemColors.Control);
            Rectangle borderRectangle = new Rectangle(borderWidth, borderWidth, senderBox.Size.Width - borderWidth, senderBox.Size.Height - 4);
            p.Graphics.FillRectangle(boxBrush, borderRectangle);
            p.Graphics.DrawRectangle(borderline, 0, 0, senderBox.Size.Width - borderWidth, senderBox.Size.Height - 4);
            // Sets the text box position and colour again on each paint so that the box stays in
            // step with the selected mode.
            txtDes.Location = new System.Drawing.Point(20, 10);
            txtDes.BackColor = ColorTranslator.FromHtml(rdbtnAos.Checked ? "buttonface" : "#F6FBFD");
            txtDes.ReadOnly = true;
        }
    }
}
