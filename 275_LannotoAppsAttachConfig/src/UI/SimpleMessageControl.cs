/*
 * Displays a message given at construction in a read-only, multiline text box under a
 * "Performing:" heading. The text is set when the control loads, and the designer's "Test"
 * placeholder is replaced then.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Lannoto.Apps.AttachConfig.Contracts;

namespace Lannoto.Apps.AttachConfig.UI
{
    public class SimpleMessageControl : UserControl
    {
        private readonly IController controller;
        private readonly string message;

        private System.ComponentModel.IContainer components = null;
        private TextBox tbMessage;
        private Panel pnlSimpleMsgHeader;
        private Label lblHeading;

        public SimpleMessageControl(IController controller, string message)
        {
            this.controller = controller;
            this.message = message;

            InitializeComponent();
        }

        private void SimpleMessageControl_Load(object sender, EventArgs e)
        {
            tbMessage.Text = message;
            // Setting SelectionStart to the text length puts the caret after the last character
            // instead of selecting the text.
            tbMessage.SelectionStart = tbMessage.Text.Length;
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
            this.tbMessage = new TextBox();
            this.pnlSimpleMsgHeader = new Panel();
            this.lblHeading = new Label();
            this.pnlSimpleMsgHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // tbMessage
            // 
            this.tbMessage.BorderStyle = BorderStyle.None;
            this.tbMessage.Location = new Point(28, 60);
            this.tbMessage.Margin = new Padding(0);
            this.tbMessage.Multiline = true;
            this.tbMessage.Name = "tbMessage";
            this.tbMessage.ReadOnly = true;
            this.tbMessage.Size = new Size(816, 465);
            this.tbMessage.TabIndex = 0;
            this.tbMessage.Text = "Test";
            // 
            // pnlSimpleMsgHeader
            // 
            this.pnlSimpleMsgHeader.BackColor = SystemColors.ControlLightLight;
            this.pnlSimpleMsgHeader.Controls.Add(this.lblHeading);
            this.pnlSimpleMsgHeader.Location = new Point(0, 0);
            this.pnlSimpleMsgHeader.Margin = new Padding(0);
            this.pnlSimpleMsgHeader.Name = "pnlSimpleMsgHeader";
            this.pnlSimpleMsgHeader.Size = new Size(880, 55);
            this.pnlSimpleMsgHeader.TabIndex = 5;
            // 
            // lblHeading
            // 
            this.lblHeading.AutoSize = true;
            this.lblHeading.BackColor = SystemColors.ControlLightLight;
            this.lblHeading.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblHeading.Location = new Point(24, 15);
            this.lblHeading.Margin = new Padding(0);
            this.lblHeading.Name = "lblHeading";
            this.lblHeading.Size = new Size(101, 20);
            this.lblHeading.TabIndex = 1;
            this.lblHeading.Text = "Performing:";
            // 
            // SimpleMessageControl
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.pnlSimpleMsgHeader);
            this.Controls.Add(this.tbMessage);
            this.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.Margin = new Padding(0);
            this.Name = "SimpleMessageControl";
            this.Size = new Size(880, 604);
            this.Load += new EventHandler(this.SimpleMessageControl_Load);
            this.pnlSimpleMsgHeader.ResumeLayout(false);
            this.pnlSimpleMsgHeader.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
