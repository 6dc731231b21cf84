# Stand-in for the "DivarIP" PackageManagement provider, which this machine lacks (see DivarIP.psm1).
@{
    RootModule = 'DivarIP.psm1'
    ModuleVersion = '1.0.0'
    GUID = '5b0c9d43-7a8e-4f0c-9c1d-2f3e6a7b8c90'
    Description = 'Stand-in for the DivarIP package provider: package lists in JSON files.'
    FunctionsToExport = @()
    PrivateData = @{
        PackageManagementProviders = 'DivarIP.psm1'
        PSData = @{ Tags = @('PackageManagement', 'Provider') }
    }
}
