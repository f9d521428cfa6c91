/*
 * Declares the contracts for building, collecting and uploading error reports. A manager starts or
 * aborts a report for a session and hands out its bytes segment by segment. Providers build, merge
 * and upload report segments, and small helpers copy or scan directories with optional exclude
 * lists. Settings and user details travel as interfaces, and ISegmentTransport pairs each chunk of
 * bytes with a ReportStatus.
 */
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.Hardware;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.ErrorReport
{
    public interface IErrorReportManager
    {
    	/// <summary>
    	/// GenerateErrorReport returns void, so the finished report is signalled through this event
    	/// with ReportCompletedEventArgs instead of a return value.
    	/// </summary>
    	event EventHandler<ReportCompletedEventArgs> ReportCompletedHandler;

		void GenerateErrorReport(string sessionToken, List<HostBase> hosts, IReportSettings reportSettings, IReportUserDetails reportUserDetails);
		void AbortErrorReport(string sessionToken);
		/// <summary>
		/// Each call yields one ISegmentTransport, and its Status travels with the bytes, so a
		/// caller can read the report's state from the chunk itself.
		/// </summary>
		ISegmentTransport GetNextErrorReportBytes();
    }

	public interface IChunkTransfer: IDisposable
	{
		byte[] GetNextBytes();
	}

	public interface IErrorReportProvider
    {
		event EventHandler<UploadProgressEventArgs> UploadProgressHandler;
		event EventHandler<UploadCompletedEventArgs> UploadCompletedHandler;
    	IReportDetails ReportDetails { get; set; }
		void BuildReportSegment(IReportSettings reportSettings, bool isSubAgent);
	    ISegmentTransport RetrieveSegmentBytes();
	    IReportDetails MergeReportSegments(string filename, List<string> directories);
	    void AbortErrorReport();
	    /// <summary>
	    /// Takes the concrete ReportUserDetails class, while GenerateErrorReport takes the
	    /// IReportUserDetails interface.
	    /// </summary>
	    bool UploadErrorReportAsync(ReportUserDetails reportUserDetails, string pathToErrorReport);
	    void AbortErrorReportUpload();
		bool CreateAndUploadDiagnosticReportAsync(string productVersion, string diagnosticEmail, string virtualMachineSystemId, bool liteMode);
	}

	public interface IReporterBuilderSettings
	{
		bool IncludeSystemInfo { get; set; }
		bool IncludeTroubleshooterScripts { get; set; }
		bool IncludeTransferTemp { get; set; }
		bool IncludeTempAbs { get; set; }
		bool IncludeTempFlr { get; set; }
		bool IncludeTemp { get; set; }
		List<string> Excludes { get; set; }
	}

	/// <summary>
	/// Adds only a package file name to the builder settings, so any IReportSettings can also be
	/// passed where IReporterBuilderSettings is expected.
	/// </summary>
	public interface IReportSettings : IReporterBuilderSettings
	{
		string PackageFileName { get; set; }
	}

	public interface IErrorReportUiManager
	{
		bool IsAborted();
		void SetAborted(bool isAborted);
		void UpdateAgentReport(string directory);
	}


	public interface IDirectoyCopier
	{
		void Copy(string sourceDirectory, string targetDirectory, List<string> excludes = null);
	}

	public interface IFileScanner
	{
		void Scan(string sourceDirectory, out List<string> scannedFiles, List<string> excludes = null);
	}

	public interface IReportDetails
	{
    	ReportStatus Status { get; set; }
    	string Checksum { get; set; }
    	string Directory { get; set; }
    }

	public interface IReportUserDetails
	{
	    string FullName { get; set; }
	    string Email { get; set; }
	    string Description { get; set; }
	    string Phone { get; set; }
	    string Ticket { get; set; }
	    string ProductVersion { get; set; }
	    string CountryCode { get; set; }
	    string Platform { get; set; }
	    string LicenseKeys { get; set; }
	    string LicenseEdition { get; set; }
	    bool LicenseIssue { get; set; }
    }    

	public interface IReporter
	{
		string GenerateReport(ILogProvider logProvider, string destinationDirectory);
	}

	public interface ISegmentTransport
	{
    	byte[] Bytes { get; set; }
    	ReportStatus Status { get; set; }
	}

	public interface ITerminatable
	{
		void Terminate(ILogProvider logProvider);
	}
}
