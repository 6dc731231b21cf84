# Module manifest: names the cmdlets, so that PowerShell loads the module when one of them is called.
@{
    RootModule = 'DivarIpCmdLet.dll'
    ModuleVersion = '1.0.0'
    GUID = 'a3f1c2d4-6b5e-4c7a-9d8f-0e1b2c3d4e5f'
    Description = 'System modes, package information and installation, package list signatures, firmware extraction.'
    CmdletsToExport = @(
        'Expand-DivarIpFwFile', 'Get-DivarIpInstallStatus', 'Set-DivarIpInstallStatus',
        'Install-DivarIpPackages', 'Get-DivarIpSystemModes', 'Get-DivarIpPackageInfo',
        'Set-DivarIpSystemMode', 'Test-DivarIpPackageList', 'Update-DivarIpPackageList')
    FunctionsToExport = @()
    VariablesToExport = @()
    AliasesToExport = @()
}
