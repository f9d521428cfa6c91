/*
 * Collects the host IP address or DNS name needed to finish the configuration import, and shows
 * the host label from the controller's model above it. On load, the box and the label are
 * prefilled from the model's source host values when these are not blank. Proceeding checks only
 * that the address is not blank. A valid entry is written to the model's DestHostAddress and the
 * wizard moves to the FixHosts stage; otherwise the page stays where it is.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Lannoto.Apps.AttachConfig.Contracts;

namespace Lannoto.Apps.AttachConfig.UI {
    public class RequestSourceLocalhostIpControl : UserControl {
        private readonly IController controller;

        private IContainer components;
        private Label lblHostAddress;
        private TextBox txtHostAddress;
        private Label lblHostLabelLabel;
        private Label lblHostLabel;
        private Panel pnlRqSrcLclHeader;
        private Panel pnlRqSrcLcl;
        private Label lblHeading;

        public RequestSourceLocalhostIpControl(IController controller) {
            this.controller = controller;
            InitializeComponent();
        }

        private void RequestSourceLocalhostIpControl_Load(object sender, EventArgs e) {
            if (!string.IsNullOrWhiteSpace(controller.Model.SourceHostAddress)) {
                txtHostAddress.Text = controller.Model.SourceHostAddress;
            }

            if (!string.IsNullOrWhiteSpace(controller.Model.SourceHostLabel)) {
                // A blank model label leaves the designer's "-" in place.
                lblHostLabel.Text = controller.Model.SourceHostLabel;
            }
        }

        private bool ValidateData() {
            try {
                if (string.IsNullOrWhiteSpace(txtHostAddress.Text)) {
                    // Throwing sends the blank case through the one catch, which logs it, shows
                    // the message over the parent form and puts the cursor back in the address
                    // box. Input made only of whitespace counts as blank.
                    throw new ApplicationException($"The host address is required");
                }

                return true;
            }
            catch (Exception ex) {
                controller.Logger.TraceWarning(this, System.Reflection.MethodBase.GetCurrentMethod(), ex);
                MessageBox.Show(ParentForm, ex.Message, ParentForm.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                txtHostAddress.Select();
                return false;
            }
        }

        private void PopulateModel() {
            controller.Model.DestHostAddress = txtHostAddress.Text;
        }

        private void btnProceed_Click(object sender, EventArgs e) {
            if (ValidateData()) {
                PopulateModel();

                controller.SetStage( Stage.FixHosts);
            }
        }

        public void Proceed() {
            btnProceed_Click( null, null);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            lblHostAddress = new Label();
            txtHostAddress = new TextBox();
            lblHostLabelLabel = new Label();
            lblHostLabel = new Label();
            pnlRqSrcLclHeader = new Panel();
            lblHeading = new Label();
            pnlRqSrcLcl = new Panel();
            pnlRqSrcLclHeader.SuspendLayout();
            pnlRqSrcLcl.SuspendLayout();
            SuspendLayout();
            //
            // lblHostAddress
            //
            lblHostAddress.AutoSize = true;
            lblHostAddress.Location = new Point(8, 59);
            lblHostAddress.Margin = new Padding(0);
            lblHostAddress.Name = "lblHostAddress";
            lblHostAddress.Size = new Size(192, 16);
            lblHostAddress.TabIndex = 1;
            lblHostAddress.Text = "Host IP Address or DNS name:";
            //
            // txtHostAddress
            //
            txtHostAddress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtHostAddress.Location = new Point(224, 56);
            txtHostAddress.Name = "txtHostAddress";
            txtHostAddress.Size = new Size(565, 22);
            txtHostAddress.TabIndex = 2;
            //
            // lblHostLabelLabel
            //
            lblHostLabelLabel.AutoSize = true;
            lblHostLabelLabel.Location = new Point(8, 23);
            lblHostLabelLabel.Margin = new Padding(0);
            lblHostLabelLabel.Name = "lblHostLabelLabel";
            lblHostLabelLabel.Size = new Size(39, 16);
            lblHostLabelLabel.TabIndex = 3;
            lblHostLabelLabel.Text = "Host:";
            //
            // lblHostLabel
            //
            lblHostLabel.AutoSize = true;
            lblHostLabel.Location = new Point(63, 23);
            lblHostLabel.Name = "lblHostLabel";
            lblHostLabel.Size = new Size(12, 16);
            lblHostLabel.TabIndex = 4;
            lblHostLabel.Text = "-";
            //
            // pnlRqSrcLclHeader
            //
            pnlRqSrcLclHeader.BackColor = SystemColors.ControlLightLight;
            pnlRqSrcLclHeader.Controls.Add(lblHeading);
            pnlRqSrcLclHeader.Location = new Point(0, 0);
            pnlRqSrcLclHeader.Margin = new Padding(0);
            pnlRqSrcLclHeader.Name = "pnlRqSrcLclHeader";
            pnlRqSrcLclHeader.Size = new Size(880, 55);
            pnlRqSrcLclHeader.TabIndex = 10;
            //
            // lblHeading
            //
            lblHeading.AutoSize = true;
            lblHeading.BackColor = SystemColors.ControlLightLight;
            lblHeading.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblHeading.Location = new Point(24, 15);
            lblHeading.Margin = new Padding(0);
            lblHeading.Name = "lblHeading";
            lblHeading.Size = new Size(535, 20);
            lblHeading.TabIndex = 1;
            lblHeading.Text = "Specify Host details required to complete the configuration import";
            //
            // pnlRqSrcLcl
            //
            pnlRqSrcLcl.Controls.Add(lblHostAddress);
            pnlRqSrcLcl.Controls.Add(txtHostAddress);
            pnlRqSrcLcl.Controls.Add(lblHostLabel);
            pnlRqSrcLcl.Controls.Add(lblHostLabelLabel);
            pnlRqSrcLcl.Location = new Point(24, 60);
            pnlRqSrcLcl.Margin = new Padding(0);
            pnlRqSrcLcl.Name = "pnlRqSrcLcl";
            pnlRqSrcLcl.Size = new Size(832, 168);
            pnlRqSrcLcl.TabIndex = 11;
            //
            // RequestSourceLocalhostIpControl
            //
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(pnlRqSrcLcl);
            Controls.Add(pnlRqSrcLclHeader);
            Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            Margin = new Padding(0);
            Name = "RequestSourceLocalhostIpControl";
            Size = new Size(880, 604);
            Load += new EventHandler(RequestSourceLocalhostIpControl_Load);
            pnlRqSrcLclHeader.ResumeLayout(false);
            pnlRqSrcLclHeader.PerformLayout();
            pnlRqSrcLcl.ResumeLayout(false);
            pnlRqSrcLcl.PerformLayout();
            ResumeLayout(false);
        }
    }
}
