/*
 * Collects the user's name, email and description, then builds an error report package without
 * blocking the window. The Generate button works only once the awareness box is ticked, and
 * StartReport locks every input before handing the details to AppErrorReportManager on a worker
 * thread. A WinForms timer polls the manager's ReportCompletedDetails on the UI thread and shows
 * the result. In auto mode the awareness box is ticked for the user and the report starts as soon
 * as the window appears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Providers.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Apps.ErrorReporter
{
    /// <summary>
    /// The error reporter's window: takes the user's details and builds the error report package
    /// through AppErrorReportManager on a background thread. Started with "auto", it generates
    /// the report at once and closes when the package is written.
    /// </summary>
    public class frmTroubleShooter : Form
    {
        /// <summary>
        /// Set by the constructor; the reporter's other windows take the product's icon and name
        /// from it.
        /// </summary>
        public static IProductBrandManager brandManager;

        private readonly ProgramContext programContext;
        private readonly bool forceSendReport;
        /// <summary>
        /// Null until StartReport runs; OnFormClosing relies on reportThread being null to skip the
        /// abort when no report was started.
        /// </summary>
        private AppErrorReportManager reportManager;
        private Thread reportThread;

        private TextBox txtName;
        private TextBox txtEmail;
        private TextBox txtDescription;
        private CheckBox chkSystemInfo;
        private CheckBox chkAware;
        private Button btnGenerate;
        private Label lblStatus;
        private System.Windows.Forms.Timer timer;

        public frmTroubleShooter(ProgramContext programContext, bool forceSendReport)
        {
            this.programContext = programContext;
            this.forceSendReport = forceSendReport;
            // Static and overwritten by every new form, so the last constructed window decides the
            // branding the other windows read.
            brandManager = programContext.BrandManager;
            InitializeComponent();
            Icon = brandManager.ProductIcon;
            Text = brandManager.ProductName + " - " + ErrorReporterResources.str_frmTroubleShooter_Send_Error_Report_by_Email;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (forceSendReport)
            {
                // Ticking the box here keeps the state shown consistent with the report that auto
                // mode starts without asking.
                chkAware.Checked = true;
                StartReport();
            }
        }

        private void btnGenerate_Click(object sender, EventArgs e)
        {
            if (!chkAware.Checked)
            {
                MessageBox.Show(this, ErrorReporterResources.str_frmTroubleShooter_Please_indicate_that_you_are_aware, Text);
                return;
            }
            StartReport();
        }

        private void StartReport()
        {
            // Disabling the button prevents a second report, and disabling the fields freezes the
            // details already copied into userDetails below.
            btnGenerate.Enabled = txtName.Enabled = txtEmail.Enabled = txtDescription.Enabled = chkSystemInfo.Enabled = chkAware.Enabled = false;
            lblStatus.Text = ErrorReporterResources.str_frmTroubleShooter_Generating_Error_Report_for_Current;
            reportManager = new AppErrorReportManager(programContext);
            var settings = new ReportSettings { IncludeSystemInfo = chkSystemInfo.Checked, Excludes = new List<string>() };
            var userDetails = new ReportUserDetails { FullName = txtName.Text, Email = txtEmail.Text, Description = txtDescription.Text };
            // A background thread does not keep the process alive if the window closes while the
            // report is still being built.
            reportThread = new Thread(() => reportManager.GenerateErrorReport(null, settings, userDetails)) { IsBackground = true };
            reportThread.Start();
            timer.Start();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // Null means the report is still running, so the timer keeps ticking once a second
            // until a result appears.
            var details = reportManager.ReportCompletedDetails;
            if (details == null) return;
            timer.Stop();
            if (details.Status == ReportStatus.Succeeded)
            {
                lblStatus.Text = ErrorReporterResources.str_frmTroubleShooter_The_error_report_has_been_generated + Environment.NewLine + details.Directory;
                // Only auto mode closes the window, so an interactive user can still read the
                // package folder shown above.
                if (forceSendReport) Close();
            }
            else
            {
                lblStatus.Text = ErrorReporterResources.str_frmTroubleShooter_An_error_occured_while_generating_the;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A report still being built is aborted, so its segment folder is removed.
            if (reportThread != null && reportThread.IsAlive && reportManager.ReportCompletedDetails == null)
            {
                reportManager.AbortErrorReport();
            }
            base.OnFormClosing(e);
        }

        private void InitializeComponent()
        {
            txtName = new TextBox { Location = new Point(12, 32), Size = new Size(460, 20), Name = "txtName" };
            txtEmail = new TextBox { Location = new Point(12, 76), Size = new Size(460, 20), Name = "txtEmail" };
            txtDescription = new TextBox { Location = new Point(12, 120), Size = new Size(460, 100), Multiline = true, Name = "txtDescription" };
            chkSystemInfo = new CheckBox { Location = new Point(12, 228), Size = new Size(460, 20), Text = ErrorReporterResources.str_frmTroubleShooter_Also_generate_and_include_my_System, Name = "chkSystemInfo" };
            chkAware = new CheckBox { Location = new Point(12, 252), Size = new Size(460, 20), Text = ErrorReporterResources.str_frmTroubleShooter_am_aware_that_the_error_report_may, Name = "chkAware" };
            btnGenerate = new Button { Location = new Point(352, 280), Size = new Size(120, 26), Text = "Generate Report", Name = "btnGenerate" };
            lblStatus = new Label { Location = new Point(12, 316), Size = new Size(460, 60), Text = ErrorReporterResources.str_frmTroubleShooter_Please_click_on_the_Generate_Report, Name = "lblStatus" };
            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            btnGenerate.Click += btnGenerate_Click;
            timer.Tick += timer_Tick;
            Controls.Add(new Label { Location = new Point(12, 14), Size = new Size(460, 16), Text = "Name" });
            Controls.Add(new Label { Location = new Point(12, 58), Size = new Size(460, 16), Text = "Email" });
            Controls.Add(new Label { Location = new Point(12, 102), Size = new Size(460, 16), Text = ErrorReporterResources.str_frmTroubleShooter_Enter_Details_Description_Optional });
            Controls.AddRange(new Control[] { txtName, txtEmail, txtDescription, chkSystemInfo, chkAware, btnGenerate, lblStatus });
            ClientSize = new Size(484, 384);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Name = "frmTroubleShooter";
        }
    }
}
