namespace Lannoto.Providers.Config.Extensions
{
    /// <summary>
    /// Repository method names, passed where a caller name is asked for: the query builder's
    /// query label and the tracer's member name.
    /// </summary>
    public static class EFunctionString
    {
        public const string Get = nameof(Get);
        public const string Insert = nameof(Insert);
        public const string Create = nameof(Create);
        public const string Update = nameof(Update);
        public const string Delete = nameof(Delete);
        public const string GetByBackupLocationPoolIds = nameof(GetByBackupLocationPoolIds);
        public const string GetByVirtualMachineId = nameof(GetByVirtualMachineId);
        public const string GetPoolIdsByVirtualMachineId = nameof(GetPoolIdsByVirtualMachineId);
        public const string GetVirtualMachineSecondaryDefaultLocation = nameof(GetVirtualMachineSecondaryDefaultLocation);
        public const string ClearVirtualMachineSecondaryDefaultLocation = nameof(ClearVirtualMachineSecondaryDefaultLocation);
    }
}
