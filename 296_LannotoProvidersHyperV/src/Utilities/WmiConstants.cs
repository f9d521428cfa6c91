namespace Lannoto.Providers.HyperV.Utilities
{
    /// <summary>
    /// Names of the Hyper-V WMI (root\virtualization\v2) classes, methods and parameters, and
    /// the method return values, used by the import and restore code.
    /// </summary>
    public static class WmiConstants
    {
        public const string ManagementScopeRootVirt2 = @"root\virtualization\v2";

        public const string ManagementObjectVirtualSystemManagementService = "Msvm_VirtualSystemManagementService";
        public const string ManagementObjectMsvmVirtualSystemSettingData = "Msvm_VirtualSystemSettingData";
        public const string ManagementObjectMsvmSettingsDefineState = "Msvm_SettingsDefineState";
        public const string ManagementObjectMsvmStorageAllocationSettingData = "Msvm_StorageAllocationSettingData";
        public const string ManagementObjectMsvmComputerSystem = "Msvm_ComputerSystem";
        public const string ManagementObjectMsvmAffectedJobElement = "Msvm_AffectedJobElement";

        public const string ManagementMethodRemoveResourceSettings = "RemoveResourceSettings";
        public const string ManagementMethodModifyResourceSettings = "ModifyResourceSettings";
        public const string ManagementMethodModifySystemSettings = "ModifySystemSettings";
        public const string ManagementMethodValidatePlannedsystem = "ValidatePlannedSystem";
        public const string ManagementMethodRealizePlannedsystem = "RealizePlannedSystem";
        public const string ManagementMethodImportSystemDefinition = "ImportSystemDefinition";
        public const string ManagementMethodDestroySnapshot = "DestroySnapshot";

        public const string ParameterResourceSettings = "ResourceSettings";
        public const string ParameterPlannedSystem = "PlannedSystem";
        public const string ParameterSystemSettings = "SystemSettings";
        public const string ParameterJob = "Job";

        public const uint VmOperationJobCompletedWithNoError = 0;
        public const uint VmOperationJobstarted = 4096;
    }
}
