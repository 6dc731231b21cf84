# Stand-in for the "DivarIP" PackageManagement provider, which this machine lacks.
# A package source is a package list (a JSON file, described in the README). The registered sources
# and the installed packages are kept in sources.json and installed.json under
# CommonApplicationData/Ixdalin/DivarIP/provider, so they last between processes. Installing a
# package only records it at its listed version; nothing is downloaded or run.

$script:StateFolder = Join-Path ([Environment]::GetFolderPath('CommonApplicationData')) 'Ixdalin/DivarIP/provider'
$script:SourcesFile = Join-Path $script:StateFolder 'sources.json'
$script:InstalledFile = Join-Path $script:StateFolder 'installed.json'

function Read-State([string] $file) {
    $state = @{}
    if (Test-Path -LiteralPath $file) {
        (Get-Content -LiteralPath $file -Raw | ConvertFrom-Json).PSObject.Properties | ForEach-Object { $state[$_.Name] = $_.Value }
    }
    $state
}

function Write-State([string] $file, [hashtable] $state) {
    $null = New-Item -ItemType Directory -Force -Path $script:StateFolder
    $state | ConvertTo-Json -Depth 5 | Set-Content -LiteralPath $file
}

function Get-Option([string] $name) {
    $options = $request.Options
    if ($options -and $options.ContainsKey($name)) { $options[$name] }
}

# The registered sources (name and location), or those of them that the call names.
function Get-RequestedSource {
    $wanted = @($request.PackageSources)
    $sources = Read-State $script:SourcesFile
    foreach ($name in $sources.Keys) {
        if ($wanted.Count -eq 0 -or $wanted -contains $name) {
            [pscustomobject]@{ Name = $name; Location = $sources[$name] }
        }
    }
}

# The modes of the package lists of the requested sources.
function Get-ListedMode {
    foreach ($source in Get-RequestedSource) {
        if (-not (Test-Path -LiteralPath $source.Location)) { continue }
        foreach ($mode in (Get-Content -LiteralPath $source.Location -Raw | ConvertFrom-Json).modes) {
            $mode | Add-Member -NotePropertyName source -NotePropertyValue $source.Name -PassThru
        }
    }
}

function New-Package($package, [string] $source) {
    $reference = $package.name, $package.version, $package.summary -join '|'
    New-SoftwareIdentity -FastPackageReference $reference -Name $package.name -Version $package.version `
        -VersionScheme MultiPartNumeric -Source $source -Summary $package.summary
}

function Get-PackageProviderName { 'DivarIP' }

function Initialize-Provider { }

function Get-DynamicOptions {
    param([Microsoft.PackageManagement.MetaProvider.PowerShell.OptionCategory] $category)
    if ($category -in 'Package', 'Install') {
        New-DynamicOption -Category $category -Name SystemMode -ExpectedType String -IsRequired $false
        New-DynamicOption -Category $category -Name SystemModeVersion -ExpectedType String -IsRequired $false
    }
    if ($category -eq 'Package') {
        New-DynamicOption -Category $category -Name ListSystemModes -ExpectedType Switch -IsRequired $false
    }
}

function Add-PackageSource {
    param([string] $Name, [string] $Location, [bool] $Trusted)
    $sources = Read-State $script:SourcesFile
    $sources[$Name] = $Location
    Write-State $script:SourcesFile $sources
    New-PackageSource -Name $Name -Location $Location -Trusted $Trusted -Registered $true
}

function Resolve-PackageSource {
    foreach ($source in Get-RequestedSource) {
        New-PackageSource -Name $source.Name -Location $source.Location -Trusted $false -Registered $true
    }
}

function Find-Package {
    param([string] $name, [string] $requiredVersion, [string] $minimumVersion, [string] $maximumVersion)
    if (Get-Option 'ListSystemModes') {
        foreach ($mode in Get-ListedMode) { New-Package $mode $mode.source }
        return
    }
    $systemMode = Get-Option 'SystemMode'
    $systemModeVersion = Get-Option 'SystemModeVersion'
    foreach ($mode in Get-ListedMode) {
        if ($mode.name -ne $systemMode -or $mode.version -ne $systemModeVersion) { continue }
        foreach ($package in $mode.packages) {
            if (-not $name -or $package.name -like $name) { New-Package $package $mode.source }
        }
    }
}

function Get-InstalledPackage {
    param([string] $name, [string] $requiredVersion, [string] $minimumVersion, [string] $maximumVersion)
    $installed = Read-State $script:InstalledFile
    foreach ($package in $installed.Values) {
        if (-not $name -or $package.name -like $name) { New-Package $package 'installed' }
    }
}

function Install-Package {
    param([string] $fastPackageReference)
    $name, $version, $summary = $fastPackageReference -split '\|', 3
    $package = [pscustomobject]@{ name = $name; version = $version; summary = $summary }
    $installed = Read-State $script:InstalledFile
    $installed[$name] = $package
    Write-State $script:InstalledFile $installed
    New-Package $package 'installed'
}
