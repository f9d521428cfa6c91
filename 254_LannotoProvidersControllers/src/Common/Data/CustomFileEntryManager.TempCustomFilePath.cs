using System.IO;

namespace Lannoto.Providers.Controllers.Common.Data
{
	public partial class CustomFileEntryManager
	{
		/// <summary>
		/// The custom file is kept in the machine's temporary folder under the payload's file name.
		/// </summary>
		private string TempCustomFilePath
		{ get { return Path.Combine(Path.GetTempPath(), entityCustomPayload.Filename); } }
	}
}
