/*
 * Resolves the profile folder and the options folder beneath it to absolute paths passed through
 * LongPaths.Fix. A given path is used first. Otherwise a default relative folder is expanded
 * against a base: the common application data folder for the profile, and the resolved profile
 * folder for options.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;

using Lannoto.Common.Tracing.Formatters;
using Lannoto.Store.Contracts;
using Lannoto.Common.Utils.IO;


namespace Lannoto.Store.Kernel {
    public class ProfilePathProvider : IProfilePathProvider, IRenderable {
        public const string DefaultGroundProfileFolder = @"Vellarel\SBL";
        public const string DefaultStoreServiceProfileFolder = @"Vellarel\SBLService";
        public const string DefaultRelativeOptionsFolder = "Options";

        public static string FixLongAndExpandRelative(string path) =>
            LongPaths.Fix(Path.GetFullPath(path));
        /// <summary>
        /// A custom path is used as given, so a relative one is resolved by Path.GetFullPath
        /// against the current directory, not against baseDefaultPath.
        /// </summary>
        public static string FixLongAndExpandRelative(string customPath, string relativeDefaultPath, string baseDefaultPath) =>
            FixLongAndExpandRelative(customPath ?? SystemHelper.ExpandRelativePath(relativeDefaultPath, baseDefaultPath));

        public ProfilePathProvider(string profileFolder, string optionsFolder) {
            this.ProfileFolder = FixLongAndExpandRelative(profileFolder, DefaultGroundProfileFolder, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            // Computed after ProfileFolder, since the default options folder is the Options
            // subfolder of the resolved profile folder.
            this.OptionsFolder = FixLongAndExpandRelative(optionsFolder, DefaultRelativeOptionsFolder, this.ProfileFolder);
        }

        public ProfilePathProvider(string profileFolder) : this(profileFolder, null) {
        }

        public ProfilePathProvider() : this(null) {
        }

        /// <summary>
        /// Same as the default constructor, but with the service profile folder as the profile
        /// root.
        /// </summary>
        public static ProfilePathProvider CreateStoreServiceDefault() =>
            new ProfilePathProvider(
                FixLongAndExpandRelative(SystemHelper.ExpandRelativePath(DefaultStoreServiceProfileFolder, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)))
            );

        public string ProfileFolder { get; private set; }
        public string OptionsFolder { get; private set; }


        public void RenderTo(IndentedTextWriter writer) {
            AutoRenderer.Instance.AutoRender(this, writer);
        }
    }
}
