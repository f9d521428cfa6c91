/*
 * Lets the user choose which installation to import configuration from, then advances the
 * controller's stage. The constructor builds the dropdown from the model's path-to-flag map and
 * picks header wording by the entry count. btnProceed_Click, also reached through Proceed, stores
 * the chosen name in the model and sets the next stage. InitializeComponent must run before the
 * data source is set, since it creates the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lannoto.Apps.AttachConfig.Contracts;

namespace Lannoto.Apps.AttachConfig.UI {
    public class SelectInstallationControl : UserControl {
        private readonly IController controller;

        private IContainer components;
        private ComboBox ddlInstallations;
        private Panel pnlHeader;
        private Label lblHeading;
        private Label lblConfig;
        private Label lblconfigDesc;

        public SelectInstallationControl(IController controller) {
            this.controller = controller;
            InitializeComponent();
            // Reads controller.Model.AllInstallations, so the controller and its model must
            // already be populated when this control is built.
            var dataSource = GetInstallationsDataSource(controller.Model.AllInstallations);
            ddlInstallations.DataSource = dataSource;
            // Exactly one entry gets the confirm wording; any other count gets the selection
            // wording.
            lblHeading.Text = dataSource.Count == 1 ? "Confirm configuration import source." : "Multiple configuration import sources detected.";
            lblconfigDesc.Text = dataSource.Count == 1 ? "Configuration will be imported from the following Lannoto VM Backup installation:" : "Please select the Lannoto VM Backup installation from which you would like to import configuration:";
        }

        private void btnProceed_Click(object sender, EventArgs e) {
            // An empty list leaves nothing selected, so the stage stays unchanged.
            if (ddlInstallations.SelectedValue == null) {
                return;
            }
            // Stripping the suffix turns "Y (Lannoto Offsite Server)" back into "Y", so the model
            // always receives a bare folder name.
            controller.Model.SelectedInstallation = ddlInstallations.SelectedValue.ToString().Replace(aosExclusiveBackupFlag, "");
            controller.SetStage( Stage.PopulateRENTEVANConfigBackupVersion);
        }

        public void Proceed() {
            btnProceed_Click( null, null);
        }

        /// <summary>
        /// Keys are paths, and only the last segment is shown. True entries are listed by name. A
        /// false entry is added with the suffix only when no true entry has the same name. Example:
        /// {@"C:\A\X": true, @"D:\Y": false, @"E:\X": false} gives ["X", "Y (Lannoto Offsite
        /// Server)"].
        /// </summary>
        private List<string> GetInstallationsDataSource(Dictionary<string, bool> installations) {
            //Rentevan TMT installations being saved as actual name, showing AOS installations separately
            List<string> dataSource = installations.Where(i => i.Value == true).Select(i => i.Key.Split(Path.DirectorySeparatorChar).Last()).ToList<string>();
            foreach (string installation in installations.Where(i => i.Value == false).Select(i => i.Key.Split(Path.DirectorySeparatorChar).Last())) {
                if (!dataSource.Contains(installation)) {
                    dataSource.Add($"{installation}{aosExclusiveBackupFlag}");
                }
            }

            // Sorting runs after suffixes are added, so "X" comes before "Y (Lannoto Offsite
            // Server)".
            return dataSource.OrderBy(x => x).ToList();
        }

        /// <summary>
        /// Instance field initializers run before the constructor body, so this is set before
        /// GetInstallationsDataSource uses it.
        /// </summary>
        private readonly string aosExclusiveBackupFlag = " (Lannoto Offsite Server)";

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The "dynamic" label texts are placeholders that the constructor overwrites.
        /// </summary>
        private void InitializeComponent() {
            lblconfigDesc = new Label();
            ddlInstallations = new ComboBox();
            pnlHeader = new Panel();
            lblHeading = new Label();
            lblConfig = new Label();
            pnlHeader.SuspendLayout();
            SuspendLayout();
            //
            // lblconfigDesc
            //
            lblconfigDesc.BackColor = SystemColors.ControlLightLight;
            lblconfigDesc.Location = new Point(26, 30);
            lblconfigDesc.Margin = new Padding(0);
            lblconfigDesc.Name = "lblconfigDesc";
            lblconfigDesc.Size = new Size(816, 25);
            lblconfigDesc.TabIndex = 7;
            lblconfigDesc.Text = "dynamic";
            //
            // ddlInstallations
            //
            ddlInstallations.DropDownStyle = ComboBoxStyle.DropDownList;
            ddlInstallations.FormattingEnabled = true;
            ddlInstallations.Location = new Point(156, 83);
            ddlInstallations.Name = "ddlInstallations";
            ddlInstallations.Size = new Size(664, 24);
            ddlInstallations.TabIndex = 4;
            //
            // pnlHeader
            //
            pnlHeader.BackColor = SystemColors.ControlLightLight;
            pnlHeader.Controls.Add(lblconfigDesc);
            pnlHeader.Controls.Add(lblHeading);
            pnlHeader.Location = new Point(0, 0);
            pnlHeader.Margin = new Padding(0);
            pnlHeader.Name = "pnlHeader";
            pnlHeader.Size = new Size(880, 55);
            pnlHeader.TabIndex = 5;
            //
            // lblHeading
            //
            lblHeading.AutoSize = true;
            lblHeading.BackColor = SystemColors.ControlLightLight;
            lblHeading.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblHeading.Location = new Point(24, 8);
            lblHeading.Margin = new Padding(0);
            lblHeading.Name = "lblHeading";
            lblHeading.Size = new Size(74, 20);
            lblHeading.TabIndex = 0;
            lblHeading.Text = "dynamic";
            //
            // lblConfig
            //
            lblConfig.AutoSize = true;
            lblConfig.Location = new Point(27, 87);
            lblConfig.Margin = new Padding(5, 0, 0, 0);
            lblConfig.Name = "lblConfig";
            lblConfig.Size = new Size(110, 16);
            lblConfig.TabIndex = 6;
            lblConfig.Text = "Configuration for: ";
            //
            // SelectInstallationControl
            //
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(lblConfig);
            Controls.Add(pnlHeader);
            Controls.Add(ddlInstallations);
            Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            Margin = new Padding(4);
            Name = "SelectInstallationControl";
            Size = new Size(880, 604);
            pnlHeader.ResumeLayout(false);
            pnlHeader.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
