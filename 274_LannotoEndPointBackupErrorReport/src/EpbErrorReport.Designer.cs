namespace Lannoto.EndPointBackup.ErrorReportingTool
{
	partial class EpbErrorReport
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(EpbErrorReport));
			this.button_ChooseOutputLocation = new System.Windows.Forms.Button();
			this.textBox_OutputFilePath = new System.Windows.Forms.TextBox();
			this.button_RunTool = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.progressBar_Summary = new System.Windows.Forms.ProgressBar();
			this.backgroundWorker = new System.ComponentModel.BackgroundWorker();
			this.SuspendLayout();
			// 
			// button_ChooseOutputLocation
			// 
			this.button_ChooseOutputLocation.Location = new System.Drawing.Point(16, 76);
			this.button_ChooseOutputLocation.Margin = new System.Windows.Forms.Padding(4);
			this.button_ChooseOutputLocation.Name = "button_ChooseOutputLocation";
			this.button_ChooseOutputLocation.Size = new System.Drawing.Size(244, 28);
			this.button_ChooseOutputLocation.TabIndex = 0;
			this.button_ChooseOutputLocation.Text = "Choose Output Location";
			this.button_ChooseOutputLocation.UseVisualStyleBackColor = true;
			this.button_ChooseOutputLocation.Click += new System.EventHandler(this.Button_ChooseOutputLocation_Click);
			// 
			// textBox_OutputFilePath
			// 
			this.textBox_OutputFilePath.Location = new System.Drawing.Point(17, 42);
			this.textBox_OutputFilePath.Margin = new System.Windows.Forms.Padding(4);
			this.textBox_OutputFilePath.Name = "textBox_OutputFilePath";
			this.textBox_OutputFilePath.Size = new System.Drawing.Size(500, 22);
			this.textBox_OutputFilePath.TabIndex = 1;
			// 
			// button_RunTool
			// 
			this.button_RunTool.Location = new System.Drawing.Point(268, 76);
			this.button_RunTool.Margin = new System.Windows.Forms.Padding(4);
			this.button_RunTool.Name = "button_RunTool";
			this.button_RunTool.Size = new System.Drawing.Size(251, 28);
			this.button_RunTool.TabIndex = 2;
			this.button_RunTool.Text = "Run Tool";
			this.button_RunTool.UseVisualStyleBackColor = true;
			this.button_RunTool.Click += new System.EventHandler(this.Button_RunTool_Click);
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(16, 11);
			this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(105, 16);
			this.label1.TabIndex = 3;
			this.label1.Text = "Output Directory:";
			// 
			// progressBar_Summary
			// 
			this.progressBar_Summary.Location = new System.Drawing.Point(16, 128);
			this.progressBar_Summary.Margin = new System.Windows.Forms.Padding(4);
			this.progressBar_Summary.Name = "progressBar_Summary";
			this.progressBar_Summary.Size = new System.Drawing.Size(503, 28);
			this.progressBar_Summary.TabIndex = 4;
			// 
			// backgroundWorker
			// 
			this.backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BackgroundWorker_DoWork);
			this.backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BackgroundWorker_DoWork_RunWorkerCompleted);
			// 
			// EpbErrorReport
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(551, 171);
			this.Controls.Add(this.progressBar_Summary);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.button_RunTool);
			this.Controls.Add(this.textBox_OutputFilePath);
			this.Controls.Add(this.button_ChooseOutputLocation);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Margin = new System.Windows.Forms.Padding(4);
			this.Name = "EpbErrorReport";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = LannotoMessageBoxTitle;
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
		private System.Windows.Forms.Button button_ChooseOutputLocation;
		private System.Windows.Forms.TextBox textBox_OutputFilePath;
		private System.Windows.Forms.Button button_RunTool;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ProgressBar progressBar_Summary;
		private System.ComponentModel.BackgroundWorker backgroundWorker;
	}
}
