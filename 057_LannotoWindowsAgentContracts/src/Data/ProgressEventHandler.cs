/*
 * Callback signature for progress reports from controllers and data transfers.
 */
namespace Lannoto.WindowsAgent.Contracts.Data
{
	public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
}
