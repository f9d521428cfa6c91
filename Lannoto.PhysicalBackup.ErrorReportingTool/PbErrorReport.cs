/*
 * Generates the report on a BackgroundWorker so the form stays responsive. RunTool checks the
 * folder, disables the button and starts the marquee. DoWork passes the folder to
 * ErrorReporterProvider. ReportDone, raised back on the UI thread, restores the controls and
 * reports the outcome.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data.ErrorReporter;
using Lannoto.PhysicalBackup.Providers.ErrorReporter;

namespace Lannoto.PhysicalBackup.ErrorReportingTool
{
    /// <summary>
    /// Error Reporter for Lannoto Physical Server Backup: writes the diagnostics report (045) into
    /// the chosen folder, as the endpoint's reporter form does.
    /// </summary>
    public class PbErrorReport : Form
    {
        public const string LannotoMessageBoxTitle = "Physical Server Backup Error Reporter";

        /// <summary>
        /// Starts at the path from Paths.GetErrorReporterDir. The user can type another path or
        /// browse for one.
        /// </summary>
        private readonly TextBox outputFolder = new TextBox { Left = 12, Top = 30, Width = 436, Text = Paths.GetErrorReporterDir() };
        private readonly Button runTool = new Button { Left = 232, Top = 60, Width = 216, Height = 24, Text = "Run Tool" };
        private readonly ProgressBar progress = new ProgressBar { Left = 12, Top = 96, Width = 436 };
        private readonly BackgroundWorker worker = new BackgroundWorker();

        public PbErrorReport()
        {
            Text = LannotoMessageBoxTitle;
            ClientSize = new System.Drawing.Size(460, 130);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            var browse = new Button { Left = 12, Top = 60, Width = 214, Height = 24, Text = "Choose Output Location" };
            browse.Click += (sender, e) =>
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    // A cancelled dialog or a blank selection leaves the current text as it was.
                    if (dialog.ShowDialog() == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
                    {
                        outputFolder.Text = dialog.SelectedPath;
                    }
                }
            };
            runTool.Click += RunTool;
            // Runs on the worker thread, so the folder arrives as e.Argument and the TextBox is
            // not read from this thread.
            worker.DoWork += (sender, e) => e.Result = ErrorReporterProvider.GetInstance().GenerateReport(null, (string)e.Argument);
            worker.RunWorkerCompleted += ReportDone;
            Controls.AddRange(new Control[] { new Label { Left = 12, Top = 10, Width = 436, Text = "Output Directory:" }, outputFolder, browse, runTool, progress });
        }

        private void RunTool(object sender, EventArgs e)
        {
            if (!Directory.Exists(outputFolder.Text))
            {
                MessageBox.Show("Folder directory does not exist", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Disabling the button prevents a second RunWorkerAsync while the worker is busy,
            // which would throw InvalidOperationException.
            runTool.Enabled = false;
            progress.Style = ProgressBarStyle.Marquee;
            worker.RunWorkerAsync(outputFolder.Text);
        }

        private void ReportDone(object sender, RunWorkerCompletedEventArgs e)
        {
            progress.Style = ProgressBarStyle.Blocks;
            runTool.Enabled = true;
            // Reading e.Result after DoWork has thrown would throw again, so Error is checked
            // first and maps to Unknown.
            var outcome = e.Error == null ? (ErrorReportToolOutcome)e.Result : ErrorReportToolOutcome.Unknown;
            switch (outcome)
            {
                case ErrorReportToolOutcome.Successful:
                    MessageBox.Show("Tool ran successfully.", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
                case ErrorReportToolOutcome.Incomplete:
                    MessageBox.Show("Tool completed with errors.", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    break;
                // Covers Unknown and any other outcome value, all of which are shown as a failure.
                default:
                    MessageBox.Show("Tool failed to run.", LannotoMessageBoxTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    break;
            }
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for COM-based parts such as
        /// FolderBrowserDialog.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new PbErrorReport());
        }
    }
}
