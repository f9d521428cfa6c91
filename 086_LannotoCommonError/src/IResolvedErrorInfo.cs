namespace Lannoto.Common.Error
{
	/// <summary>
	/// Acts as interface between the Lannoto.Error's ErrorInfo and UI
	/// Produced from source domain info (eg ErrorInfo)
	/// </summary>
	public interface IResolvedErrorInfo
	{
		string Message { get; }
		string Url { get; }
		string Solution { get; }
		/// <summary>
		/// Implementations default to true when the flag is absent.
		/// </summary>
		bool Show { get; } // false if "error display" should be skipped
		bool TechSupportEnabled { get; }
	}
}
