/*
 * Windows Forms dialog that generates an error report into a user-chosen existing folder on a
 * BackgroundWorker and shows the outcome in a message box. Setup configures tracing, selects the
 * endpoint agent profile, fills in the default output folder and, on Server Core, disables the
 * folder picker. The run click copies the text box path into FolderDirectory, which the worker
 * then reads. Buttons are toggled off before the worker starts and toggled back when it completes,
 * so the two toggles must stay paired.
 */
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data.ErrorReporter;
using Lannoto.Common.Tracing.Sources;
using System;
using System.Reactive.Linq;
using System.Windows.Forms;

namespace Lannoto.EndPointBackup.ErrorReportingTool
{
	/// <summary>
	/// Error Reporter for Lannoto Endpoint Agent
	/// </summary>
	public partial class EpbErrorReport : Form
	{
		public const string LannotoMessageBoxTitle = "Endpoint Agent Error Reporter";

		/// <summary>
		/// Holds the path to where the diagnostics folder needs to be created
		/// </summary>
		public string FolderDirectory;

		/// <summary>
		/// Overwritten in Setup with the detected value; when true the folder picker stays disabled
		/// and DisableEnableButtons leaves it untouched.
		/// </summary>
		public bool IsServerCore = true;

		public EpbErrorReport()
		{
			this.InitializeComponent();
			this.Setup();
		}

		private void Button_RunTool_Click(object sender, EventArgs e)
		{
			// Captured on the UI thread because DoWork reads FolderDirectory from the worker
			// thread.
			this.FolderDirectory = this.textBox_OutputFilePath.Text;
			var folderExist = System.IO.Directory.Exists(FolderDirectory);
			if (folderExist)
			{
				this.progressBar_Summary.Style = ProgressBarStyle.Marquee;
				this.progressBar_Summary.MarqueeAnimationSpeed = 30;
				// Toggles rather than disables, so it assumes the buttons are enabled here;
				// RunWorkerCompleted toggles them back.
				this.DisableEnableButtons();
				this.backgroundWorker.RunWorkerAsync();
			}
			else
			{
				MessageBox.Show("Folder directory does not exist", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void Button_ChooseOutputLocation_Click(object sender, EventArgs e)
		{
			using (var dialog = new FolderBrowserDialog())
			{
				if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
				{
					this.textBox_OutputFilePath.Text = dialog.SelectedPath;
				}
			}
		}

		private void Setup()
		{
			// Each trace source registered later whose properties contain the component name key
			// gets configured for service tracing.
			TraceSourceManager.Instance.OnRegisterSource.Where
				(source => source.HasProperties && source.Properties.ContainsKey(ServiceTracing.componentNameKey))
				.Subscribe(source => ServiceTracing.Configure(source));

			Paths.SetProfileName(Paths.ProfileNames.EndpointAgent);
			this.textBox_OutputFilePath.Text = Paths.GetErrorReporterDir();
			this.backgroundWorker.WorkerReportsProgress = true;
			// The assignment stores the Server Core check in IsServerCore, and the picker is
			// enabled only when that check is false.
			this.button_ChooseOutputLocation.Enabled = !(this.IsServerCore = Utilities.IsServerCore());
		}

		private void DisableEnableButtons()
		{
			if (!this.IsServerCore)
			{
				this.button_ChooseOutputLocation.Enabled = !this.button_ChooseOutputLocation.Enabled;
			}
			this.button_RunTool.Enabled = !this.button_RunTool.Enabled;
		}

		#region Error Report Generation

		private void BackgroundWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			// Runs on the worker thread; the outcome reaches RunWorkerCompleted through e.Result.
			var outcome = Providers.Agent.ErrorReporter.ErrorReporterProvider.GetInstance().GenerateReport(null, this.FolderDirectory);
			e.Result = outcome;
		}

		private void BackgroundWorker_DoWork_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			this.progressBar_Summary.MarqueeAnimationSpeed = 0;
			this.progressBar_Summary.Style = ProgressBarStyle.Blocks;
			this.progressBar_Summary.Value = this.progressBar_Summary.Minimum;

			// An exception from GenerateReport arrives as e.Error, and reading e.Result would then
			// throw, so buttons are restored and the method returns early.
			if (e.Error != null)
			{
				MessageBox.Show("Tool failed to run.", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				this.DisableEnableButtons();
				return;
			}

			switch ((ErrorReportToolOutcome)e.Result)
			{
				case ErrorReportToolOutcome.Success:
					MessageBox.Show("Tool ran successfully.", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
					break;

				case ErrorReportToolOutcome.Faulted:
					MessageBox.Show("Tool completed with errors.", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					break;

				case ErrorReportToolOutcome.FailedToCreateFolders:
					MessageBox.Show("Tool failed to create necessary folders to run.", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					break;

				case ErrorReportToolOutcome.Aborted:
					MessageBox.Show("Tool was aborted by the user.", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					break;

				// Any outcome not listed above is reported as a failure.
				default:
					MessageBox.Show("Tool failed to run.", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					break;
			}

			this.DisableEnableButtons();
		}

		#endregion Error Report Generation
	}
}
