/*
 * Asks for the host name or IP address needed to finish the configuration import and stores it in
 * the controller's model. On load the address box may be prefilled, and the read-only box shows
 * the model's source host label. Proceed checks that an address was typed, writes it to the
 * model's DestHostAddress and moves to the FixHosts stage. A failed check leaves the wizard on
 * this step.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Lannoto.Apps.AttachConfig.Contracts;
using Lannoto.Apps.AttachConfig.Tools;
using Lannoto.Contracts.Interfaces.Logging;
using System.Reflection;

namespace Lannoto.Apps.AttachConfig.UI
{
    public class RequestSourceLocalhostIpControl : UserControl
    {
        private readonly IController controller;

        private System.ComponentModel.IContainer components = null;
        private Label lblHostAddress;
        private TextBox txtHostAddress;
        private Label lblHostLabel;
        private TextBox txtHostText;
        private Panel pnlRqSrcLclHeader;
        private Panel pnlRqSrcLcl;
        private Label lblHeading;

        public RequestSourceLocalhostIpControl(IController controller)
        {
            this.controller = controller;
            InitializeComponent();
        }

        private void RequestSourceLocalhostIpControl_Load(object sender, EventArgs e)
        {
            // If the model holds any non-blank source address, the box gets the literal text
            // LOCALHOST and not the model's value. Otherwise it keeps its designer default, which
            // is empty.
            if (!string.IsNullOrWhiteSpace(controller.Model.SourceHostAddress))
            {
                this.txtHostAddress.Text = "LOCALHOST";
            }

            // If the label is blank, the read-only box keeps its designer text "-".
            if (!string.IsNullOrWhiteSpace(controller.Model.SourceHostLabel))
            {
                this.txtHostText.Text = controller.Model.SourceHostLabel;
            }
        }

        private bool ValidateData() {
            try
            {
                // Input that is only whitespace counts as missing. The thrown exception goes to
                // the catch below, which shows its message to the user.
                if (string.IsNullOrWhiteSpace(this.txtHostAddress.Text))
                {
                    throw new ApplicationException("The host address is required");
                }
                return true;
            }
            catch (Exception Ex)
            {
                // error, cancel.
                controller.Logger.TraceWarning(this, MethodInfo.GetCurrentMethod(), Ex);
                MessageBox.Show(this.ParentForm, Ex.Message, this.ParentForm.Text, 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.txtHostAddress.Select();
                return false;
            }
        }


        private void PopulateModel()
        {
            // The text is stored exactly as typed, without trimming.
            controller.Model.DestHostAddress = this.txtHostAddress.Text;
        }

        private void btnProceed_Click(object sender, EventArgs e)
        {
            // On failure nothing more happens here, because ValidateData has already shown the
            // error and selected the box.
            if (ValidateData())
            {
                PopulateModel();
                controller.SetStage(Stage.FixHosts);

            }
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
            this.lblHostAddress = new Label();
            this.txtHostAddress = new TextBox();
            this.lblHostLabel = new Label();
            this.txtHostText = new TextBox();
            this.pnlRqSrcLclHeader = new Panel();
            this.lblHeading = new Label();
            this.pnlRqSrcLcl = new Panel();
            this.pnlRqSrcLclHeader.SuspendLayout();
            this.pnlRqSrcLcl.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblHostAddress
            // 
            this.lblHostAddress.AutoSize = true;
            this.lblHostAddress.Location = new Point(8, 59);
            this.lblHostAddress.Margin = new Padding(0);
            this.lblHostAddress.Name = "lblHostAddress";
            this.lblHostAddress.Size = new Size(235, 25);
            this.lblHostAddress.TabIndex = 1;
            this.lblHostAddress.Text = "Host name or IP Address:";
            // 
            // txtHostAddress
            // 
            this.txtHostAddress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.txtHostAddress.Location = new Point(277, 56);
            this.txtHostAddress.Name = "txtHostAddress";
            this.txtHostAddress.Size = new Size(492, 30);
            this.txtHostAddress.TabIndex = 2;
            // 
            // lblHostLabel
            // 
            this.lblHostLabel.AutoSize = true;
            this.lblHostLabel.Location = new Point(8, 23);
            this.lblHostLabel.Margin = new Padding(0);
            this.lblHostLabel.Name = "lblHostLabel";
            this.lblHostLabel.Size = new Size(261, 25);
            this.lblHostLabel.TabIndex = 3;
            this.lblHostLabel.Text = "Restoring Host configuration:";
            // 
            // txtHostText
            // 
            this.txtHostText.BorderStyle = BorderStyle.None;
            this.txtHostText.Location = new Point(277, 23);
            this.txtHostText.Name = "txtHostText";
            this.txtHostText.ReadOnly = true;
            this.txtHostText.Size = new Size(492, 25);
            this.txtHostText.TabIndex = 4;
            this.txtHostText.Text = "-";
            // 
            // pnlRqSrcLclHeader
            // 
            this.pnlRqSrcLclHeader.BackColor = SystemColors.ControlLightLight;
            this.pnlRqSrcLclHeader.Controls.Add(this.lblHeading);
            this.pnlRqSrcLclHeader.Location = new Point(0, 0);
            this.pnlRqSrcLclHeader.Margin = new Padding(0);
            this.pnlRqSrcLclHeader.Name = "pnlRqSrcLclHeader";
            this.pnlRqSrcLclHeader.Size = new Size(880, 55);
            this.pnlRqSrcLclHeader.TabIndex = 10;
            // 
            // lblHeading
            // 
            this.lblHeading.AutoSize = true;
            this.lblHeading.BackColor = SystemColors.ControlLightLight;
            this.lblHeading.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblHeading.Location = new Point(24, 15);
            this.lblHeading.Margin = new Padding(0);
            this.lblHeading.Name = "lblHeading";
            this.lblHeading.Size = new Size(776, 29);
            this.lblHeading.TabIndex = 1;
            this.lblHeading.Text = "Specify Host details required to complete the configuration import";
            // 
            // pnlRqSrcLcl
            // 
            this.pnlRqSrcLcl.Controls.Add(this.lblHostAddress);
            this.pnlRqSrcLcl.Controls.Add(this.txtHostAddress);
            this.pnlRqSrcLcl.Controls.Add(this.txtHostText);
            this.pnlRqSrcLcl.Controls.Add(this.lblHostLabel);
            this.pnlRqSrcLcl.Location = new Point(24, 60);
            this.pnlRqSrcLcl.Margin = new Padding(0);
            this.pnlRqSrcLcl.Name = "pnlRqSrcLcl";
            this.pnlRqSrcLcl.Size = new Size(832, 168);
            this.pnlRqSrcLcl.TabIndex = 11;
            // 
            // RequestSourceLocalhostIpControl
            // 
            this.AutoScaleDimensions = new SizeF(12F, 25F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.pnlRqSrcLcl);
            this.Controls.Add(this.pnlRqSrcLclHeader);
            this.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new Padding(0);
            this.Name = "RequestSourceLocalhostIpControl";
            this.Size = new Size(880, 604);
            this.Load += new EventHandler(this.RequestSourceLocalhostIpControl_Load);
            this.pnlRqSrcLclHeader.ResumeLayout(false);
            this.pnlRqSrcLclHeader.PerformLayout();
            this.pnlRqSrcLcl.ResumeLayout(false);
            this.pnlRqSrcLcl.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
