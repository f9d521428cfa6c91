/*
 * Shows a read-only, borderless multiline message under a "Performing:" heading. The text is given
 * to the constructor but placed in the box only when the control loads, where it replaces the
 * designer text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Lannoto.Apps.AttachConfig.Contracts;

namespace Lannoto.Apps.AttachConfig.UI {
    public class SimpleMessageControl : UserControl {
        private readonly IController controller;
        private readonly string message;

        private IContainer components;
        private TextBox tbMessage;
        private Panel pnlSimpleMsgHeader;
        private Label lblHeading;

        public SimpleMessageControl( IController controller, string message) {
            this.controller = controller;
            this.message = message;
            InitializeComponent();
        }

        private void SimpleMessageControl_Load(object sender, EventArgs e) {
            tbMessage.Text = message;
            // This runs in Load after the text is set, so the caret lands after the last character
            // of the new message rather than of the designer text.
            tbMessage.SelectionStart = tbMessage.Text.Length;
        }

        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            tbMessage = new TextBox();
            pnlSimpleMsgHeader = new Panel();
            lblHeading = new Label();
            pnlSimpleMsgHeader.SuspendLayout();
            SuspendLayout();
            //
            // tbMessage
            //
            tbMessage.BorderStyle = BorderStyle.None;
            tbMessage.Location = new Point(28, 60);
            tbMessage.Margin = new Padding(0);
            tbMessage.Multiline = true;
            tbMessage.Name = "tbMessage";
            tbMessage.ReadOnly = true;
            tbMessage.Size = new Size(816, 465);
            tbMessage.TabIndex = 0;
            tbMessage.Text = "Test";
            //
            // pnlSimpleMsgHeader
            //
            pnlSimpleMsgHeader.BackColor = SystemColors.ControlLightLight;
            pnlSimpleMsgHeader.Controls.Add(lblHeading);
            pnlSimpleMsgHeader.Location = new Point(0, 0);
            pnlSimpleMsgHeader.Margin = new Padding(0);
            pnlSimpleMsgHeader.Name = "pnlSimpleMsgHeader";
            pnlSimpleMsgHeader.Size = new Size(880, 55);
            pnlSimpleMsgHeader.TabIndex = 5;
            //
            // lblHeading
            //
            lblHeading.AutoSize = true;
            lblHeading.BackColor = SystemColors.ControlLightLight;
            lblHeading.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblHeading.Location = new Point(24, 15);
            lblHeading.Margin = new Padding(0);
            lblHeading.Name = "lblHeading";
            lblHeading.Size = new Size(101, 20);
            lblHeading.TabIndex = 1;
            lblHeading.Text = "Performing:";
            //
            // SimpleMessageControl
            //
            AutoScaleDimensions = new SizeF(8F, 16F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(pnlSimpleMsgHeader);
            Controls.Add(tbMessage);
            Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            Margin = new Padding(0);
            Name = "SimpleMessageControl";
            Size = new Size(880, 604);
            Load += new EventHandler(SimpleMessageControl_Load);
            pnlSimpleMsgHeader.ResumeLayout(false);
            pnlSimpleMsgHeader.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
