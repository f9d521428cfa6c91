/*
 * Carries three folder paths and, once given a profile path provider, fills in any that are still
 * null with fixed subfolder names under that profile's folder.
 */
using System.Runtime.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Kernel;
using Lannoto.Store.Kernel.OptionSupport;

namespace Lannoto.Store.Ground.Providers.OptionSupport
{
	[DataContract]
	public class OperativeOptions : BaseOptions, Lannoto.Store.Contracts.OptionSupport.IOperativeOptions, Lannoto.Store.Contracts.OptionSupport.IOptions
	{
		public const string DefaultTempFolderRelativeToProfile = "Temp";
		public const string DefaultWorkingFolderRelativeToProfile = "Working";
		public const string DefaultVerificationFolderRelativeToProfile = "Verification";

		[DataMember]
		public string TempFolder { get; set; }

		[DataMember]
		public string WorkingFolder { get; set; }

		[DataMember]
		public string VerificationFolder { get; set; }

		/// <summary>
		/// Write-only: setting it fills in defaults and does not keep the provider. A folder set
		/// earlier, such as through its data member, is kept because of the ??; a null TempFolder
		/// becomes SystemHelper.ExpandRelativePath("Temp", profileFolder).
		/// </summary>
		public IProfilePathProvider ProfilePathProvider
		{
			set
			{
				string profileFolder = value.ProfileFolder;
				TempFolder = TempFolder ?? SystemHelper.ExpandRelativePath(DefaultTempFolderRelativeToProfile, profileFolder);
				WorkingFolder = WorkingFolder ?? SystemHelper.ExpandRelativePath(DefaultWorkingFolderRelativeToProfile, profileFolder);
				VerificationFolder = VerificationFolder ?? SystemHelper.ExpandRelativePath(DefaultVerificationFolderRelativeToProfile, profileFolder);
			}
		}
	}
}
