/*
 * Lets the user pick which installation to import configuration from and stores that choice in the
 * controller's model. The constructor turns the model's installation paths into folder names for
 * the drop-down list and sets its heading and description by how many entries there are. Proceed
 * removes the offsite-server suffix from the chosen entry, stores it as SelectedInstallation and
 * moves to the PopulateRENTEVANConfigBackupVersion stage.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using Lannoto.Apps.AttachConfig.Contracts;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Apps.AttachConfig.UI
{
    public class SelectInstallationControl : UserControl
    {
        private readonly IController controller;
        /// <summary>
        /// Added to names found only among the AOS entries, and removed again when the choice is
        /// stored.
        /// </summary>
        private readonly string aosExclusiveBackupFlag = " (Vellarel Offsite Server)";

        private System.ComponentModel.IContainer components = null;
        private ComboBox ddlInstallations;
        private Panel pnlHeader;
        private Label lblHeading;
        private Label lblConfig;
        private Label lblconfigDesc;

        public SelectInstallationControl(IController controller)
        {
            this.controller = controller;

            InitializeComponent();

            // This runs after InitializeComponent because it fills controls that the designer code
            // creates.
            var datasource = GetInstallationsDataSource(controller.Model.AllInstallations);

            ddlInstallations.DataSource = datasource;
            // Exactly one entry gives the wording for confirming a single source. Zero entries, or
            // two or more, give the wording for several sources.
            lblHeading.Text = datasource.Count == 1 ? "Confirm configuration import source." : "Multiple configuration import sources detected.";
            lblconfigDesc.Text = datasource.Count == 1 ? "Configuration will be imported from the following Vellarel VM Backup installation:" : "Please select the Vellarel VM Backup installation from which you would like to import configuration:";
        }

        private void btnProceed_Click(object sender, EventArgs e)
        {
            // Replace removes the suffix anywhere in the text, so the stored value is the bare
            // folder name, e.g. "Inst1 (Vellarel Offsite Server)" becomes "Inst1".
            controller.Model.SelectedInstallation = ddlInstallations.SelectedValue.ToString().Replace(aosExclusiveBackupFlag, "");

            controller.SetStage(Stage.PopulateRENTEVANConfigBackupVersion);
        }

        public void Proceed()
        {
            btnProceed_Click(null, null);
        }

         /// <summary>
         /// Dictionary values mark the entries: false for plain installations and true for AOS
         /// ones. For example, C:\A\Inst1=false, C:\B\Inst1=true and C:\B\Inst2=true give "Inst1"
         /// and "Inst2 (Vellarel Offsite Server)". The AOS Inst1 is dropped because a plain Inst1
         /// already exists. A key that ends in the separator gives an empty name.
         /// </summary>
         private List<string> GetInstallationsDataSource(Dictionary<string , bool> installations)
        {
            // we have a list of directories, get only the last part as the friendly name

            var friendlyInstallations = installations.Where(i => i.Value == false).Select(i => i.Key.Split(Path.DirectorySeparatorChar).Last()).ToList();

            // obtain list of Aos dirs
            var aosInstallations = installations.Where(i => i.Value == true).Select(i => i.Key.Split(Path.DirectorySeparatorChar).Last()).ToList();
            // Only AOS folder names that are not already in the list are added, and they get the
            // suffix. This stops the same name from showing twice.
            foreach (var i in aosInstallations)
            {
                // add backup installation
                if (!friendlyInstallations.Contains(i))
                {
                    friendlyInstallations.Add($"{i}{aosExclusiveBackupFlag}");
                }
            }

            // sort the list
            return friendlyInstallations.OrderBy(x => x).ToList();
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
            this.lblconfigDesc = new Label();
            this.ddlInstallations = new ComboBox();
            this.pnlHeader = new Panel();
            this.lblHeading = new Label();
            this.lblConfig = new Label();
            this.pnlHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblconfigDesc
            // 
            this.lblconfigDesc.BackColor = SystemColors.ControlLightLight;
            this.lblconfigDesc.Location = new Point(26, 30);
            this.lblconfigDesc.Margin = new Padding(0);
            this.lblconfigDesc.Name = "lblconfigDesc";
            this.lblconfigDesc.Size = new Size(816, 25);
            this.lblconfigDesc.TabIndex = 7;
            this.lblconfigDesc.Text = "dynamic";
            // 
            // ddlInstallations
            // 
            this.ddlInstallations.DropDownStyle = ComboBoxStyle.DropDownList;
            this.ddlInstallations.FormattingEnabled = true;
            this.ddlInstallations.Location = new Point(156, 83);
            this.ddlInstallations.Name = "ddlInstallations";
            this.ddlInstallations.Size = new Size(664, 24);
            this.ddlInstallations.TabIndex = 4;
            // 
            // pnlHeader
            // 
            this.pnlHeader.BackColor = SystemColors.ControlLightLight;
            this.pnlHeader.Controls.Add(this.lblconfigDesc);
            this.pnlHeader.Controls.Add(this.lblHeading);
            this.pnlHeader.Location = new Point(0, 0);
            this.pnlHeader.Margin = new Padding(0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new Size(880, 55);
            this.pnlHeader.TabIndex = 5;
            // 
            // lblHeading
            // 
            this.lblHeading.AutoSize = true;
            this.lblHeading.BackColor = SystemColors.ControlLightLight;
            this.lblHeading.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblHeading.Location = new Point(24, 8);
            this.lblHeading.Margin = new Padding(0);
            this.lblHeading.Name = "lblHeading";
            this.lblHeading.Size = new Size(74, 20);
            this.lblHeading.TabIndex = 0;
            this.lblHeading.Text = "dynamic";
            // 
            // lblConfig
            // 
            this.lblConfig.AutoSize = true;
            this.lblConfig.Location = new Point(27, 87);
            this.lblConfig.Margin = new Padding(5, 0, 0, 0);
            this.lblConfig.Name = "lblConfig";
            this.lblConfig.Size = new Size(110, 16);
            this.lblConfig.TabIndex = 6;
            this.lblConfig.Text = "Configuration for: ";
            // 
            // SelectInstallationControl
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.lblConfig);
            this.Controls.Add(this.pnlHeader);
            this.Controls.Add(this.ddlInstallations);
            this.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new Padding(4);
            this.Name = "SelectInstallationControl";
            this.Size = new Size(880, 604);
            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
