/*
 * Holds the Windows version numbers, each read lazily from the registry and cached in a nullable
 * or null field. Major and Minor prefer the DWORD values CurrentMajorVersionNumber and
 * CurrentMinorVersionNumber. When reading either one throws InvalidCastException, they parse the
 * dotted CurrentVersion string instead. Build reads CurrentBuild and otherwise falls back to
 * Environment.OSVersion. ToString joins the three parts with a trailing zero revision.
 */
namespace Lannoto.Common.Utils.AltEnvironment
{
    public class Version
    {
        private int? _minorVersion;
        private int? _majorVersion;
        private string _build;
        private string _currentVersion;
        public int Minor {
            get {
                if (!_minorVersion.HasValue)
                {
                    /*
                     If this key does not exist, check CurrentVersion to get major and minor version numbersand CurrentBuildNumber fo the build number
                     http://msdn.microsoft.com/en-us/library/windows/desktop/ms724832(v=vs.85).aspx
                    */
                    try
                    {
                        // If this value is absent, the helper's string.Empty default fails the int
                        // cast, which sends control to the catch below.
                        _minorVersion = RegistryHelper.GetRegistryCurrentVersion<int>("CurrentMinorVersionNumber");
                    }
                    catch(System.InvalidCastException e)
                    {
                        Tracing.Tracer.Error("Failed to get 'CurrentMinorVersionNumber', Trying to get it from 'CurrentVersion' instead", e, typeof(RegistryHelper), "Minor");
                        _minorVersion = GetMinorFromCurrentVersion();
                    }
                }
                return _minorVersion.Value;
                }
        }
        public int Major {
            get {
                if (!_majorVersion.HasValue)
                {
                    try
                    {
                        // Same fallback as Minor: a missing DWORD surfaces as InvalidCastException
                        // and leads to parsing CurrentVersion.
                        _majorVersion = RegistryHelper.GetRegistryCurrentVersion<int>("CurrentMajorVersionNumber");
                    }
                    catch (System.InvalidCastException e)
                    {
                        Tracing.Tracer.Error("Failed to get 'CurrentMajorVersionNumber', Trying to get it from 'CurrentVersion' instead", e, typeof(RegistryHelper), "Major");
                        _majorVersion = GetMajorFromCurrentVersion();
                    }
                }
                 return _majorVersion.Value;
            }
        }
        public string Build {
            get {
                // Null marks not yet read; a missing value (Mono off Windows) takes the build of
                // Environment.OSVersion instead.
                if (_build == null)
                {
                    _build = RegistryHelper.GetRegistryCurrentVersion<string>("CurrentBuild");
                    if (string.IsNullOrEmpty(_build)) _build = System.Environment.OSVersion.Version.Build.ToString();
                }
                return _build;
            }
        }
        /// <summary>
        /// Cached dotted version string such as "6.3", read only when a major or minor fallback
        /// needs it.
        /// </summary>
        protected string CurrentVersion
        {
            get
            {
                if (_currentVersion == null)
                {
                    _currentVersion = RegistryHelper.GetRegistryCurrentVersion<string>("CurrentVersion");
                }
                return _currentVersion;
            }
        }

        private int GetMinorFromCurrentVersion()
        {
            // Takes the part after the first dot, so "6.3" gives 3; a string without a dot throws
            // IndexOutOfRangeException.
            return int.Parse(CurrentVersion.Split('.')[1]);
        }

        private int GetMajorFromCurrentVersion()
        {
            // Takes the part before the first dot, so "6.3" gives 6.
            return int.Parse(CurrentVersion.Split('.')[0]);
        }

        public override string ToString()
        {
            // For example, Major 6, Minor 3 and Build "9600" give "6.3.9600.0".
            return $"{Major}.{Minor}.{Build}.0";
        }
    }
}
