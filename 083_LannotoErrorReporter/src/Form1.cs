/*
 * Produces a diagnostic bundle in a fixed order: GenerateReport writes the XML details, the VM
 * listing and the drive listing into LannotoBackupProfile, and only then zips the whole Lannoto
 * folder under common application data, so the new files go into the archive. The button handler
 * runs this on the UI thread and reports the outcome in lblStatus, and OnShown reuses that handler
 * for the unattended mode.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.ErrorReporter
{
    /// <summary>
    /// The Hyper-V error reporter's window: writes the user's details, the Hyper-V guests and the
    /// connected drives into the backup profile, then zips the profile's diagnostic folders into
    /// its GeneratedErrorReports folder (which the zip itself leaves out). Started with "auto", it
    /// generates the report at once and closes.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The profile folders that ZipUtil takes its temporary folder from.
        /// </summary>
        public static IProfileFolderProvider pathProvider = new ProfileFolderProvider(new ProductBrandManager(string.Empty));

        /// <summary>
        /// Set once by the constructor; only OnShown reads it.
        /// </summary>
        private readonly bool runAuto;
        private TextBox txtName;
        private TextBox txtEmail;
        private TextBox txtDetails;
        private Button btnGenerate;
        private Label lblStatus;

        /// <summary>
        /// The parameterless form is the interactive one and never generates a report by itself.
        /// </summary>
        public Form1() : this(false)
        {
        }

        public Form1(bool runAuto)
        {
            this.runAuto = runAuto;
            InitializeComponent();
        }

        /// <summary>
        /// The folder holding LannotoBackupProfile and LannotoHyperVWANProfile, whose folders ZipUtil collects.
        /// </summary>
        public static string ProfilesRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lannoto");

        /// <summary>
        /// Writes the details, VM and drive files into the backup profile and zips the profiles;
        /// returns the zip's path.
        /// </summary>
        public static string GenerateReport(string name, string email, string details)
        {
            // Both folders are created first because the three file writes and the zip output need
            // them to exist; CreateDirectory does nothing when a folder is already there.
            string profile = Path.Combine(ProfilesRoot, "LannotoBackupProfile");
            Directory.CreateDirectory(profile);
            XMLErrorDetailsFile.Serialize(new XMLErrorDetailsFile { Name = name, Email = email, Details = details }, Path.Combine(profile, "ErrorReportDetails.xml"));
            File.WriteAllText(Path.Combine(profile, "VMInfo.txt"), VMInfo.GetVMInfo());
            File.WriteAllText(Path.Combine(profile, "HardDiskLister.txt"), HardDiskLister.GetHDLResults());
            string outputFolder = Path.Combine(profile, "GeneratedErrorReports");
            Directory.CreateDirectory(outputFolder);
            // Named from local time to the second, in the form ErrorReport_yyyyMMdd_HHmmss.zip, so
            // two reports made within the same second get the same path.
            string output = Path.Combine(outputFolder, "ErrorReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");
            ZipUtil.ZipFiles(ProfilesRoot, output, null);
            return output;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // This runs after base.OnShown, so the window is on screen while the work happens. The
            // handler catches every exception from GenerateReport, so Close is reached even when
            // the report fails.
            if (runAuto)
            {
                btnGenerate_Click(this, EventArgs.Empty);
                Close();
            }
        }

        private void btnGenerate_Click(object sender, EventArgs e)
        {
            btnGenerate.Enabled = false;
            lblStatus.Text = ErrorReporterResources.str_Generating_Error_Report;
            // Forces a repaint so the status text appears before the report work blocks the UI
            // thread.
            Refresh();
            try
            {
                string output = GenerateReport(txtName.Text, txtEmail.Text, txtDetails.Text);
                // Success is judged by the zip existing afterwards, not only by the call
                // returning.
                lblStatus.Text = File.Exists(output) ? ErrorReporterResources.str_Created_Error_Report_Successfully + Environment.NewLine + output : ErrorReporterResources.str_Failed_To_Create_Error_Report;
            }
            catch (Exception ex)
            {
                lblStatus.Text = ErrorReporterResources.str_Failed_To_Create_Error_Report + Environment.NewLine + ex.Message;
            }
            // Reached on success and on failure, so the button can be pressed again.
            btnGenerate.Enabled = true;
        }

        private void InitializeComponent()
        {
            txtName = new TextBox { Location = new Point(12, 32), Size = new Size(460, 20), Name = "txtName" };
            txtEmail = new TextBox { Location = new Point(12, 76), Size = new Size(460, 20), Name = "txtEmail" };
            txtDetails = new TextBox { Location = new Point(12, 120), Size = new Size(460, 120), Multiline = true, Name = "txtDetails" };
            btnGenerate = new Button { Location = new Point(312, 250), Size = new Size(160, 26), Text = ErrorReporterResources.str_Generate_Error_Report, Name = "btnGenerate" };
            lblStatus = new Label { Location = new Point(12, 286), Size = new Size(460, 60), Text = ErrorReporterResources.str_Ready, Name = "lblStatus" };
            btnGenerate.Click += btnGenerate_Click;
            Controls.Add(new Label { Location = new Point(12, 14), Size = new Size(460, 16), Text = ErrorReporterResources.str_Name_Optional });
            Controls.Add(new Label { Location = new Point(12, 58), Size = new Size(460, 16), Text = ErrorReporterResources.str_Email_Address_Optional });
            Controls.Add(new Label { Location = new Point(12, 102), Size = new Size(460, 16), Text = ErrorReporterResources.str_Description_of_Problem });
            Controls.AddRange(new Control[] { txtName, txtEmail, txtDetails, btnGenerate, lblStatus });
            ClientSize = new Size(484, 354);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = ErrorReporterResources.str_Error_Reporter;
            Name = "Form1";
        }
    }
}
