namespace Lannoto.Extensions.VmwareGuestHelper
{
    class Compatibility
    {
        public const string CompanyName = "Lannoto";
        /// <summary>
        /// ProfileBase and ModulePrefix derive from CompanyName, so renaming the company changes
        /// every dependent name together.
        /// </summary>
        public const string ProfileBase = CompanyName;
        public const string ModulePrefix = CompanyName + ".";
        public const string ProcessName = ModulePrefix + "Extensions.VmwareGuestHelper";
        public const string CodeResourceName = "Lannoto.VmToolsService.code";
    }
}
