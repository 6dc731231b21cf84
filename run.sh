#!/usr/bin/env bash
# Starts one part of the suite from the built tree, in out/ (the folder that holds
# WindowsPowerShell/Modules/DivarIpCmdLet), with pwsh's modules (PackageManagement, Archive), the
# stand-in provider (stubs/) and the built module on PSModulePath.
#   ./run.sh pwsh [COMMAND]   pwsh with the DivarIP provider loaded; runs COMMAND and exits, if given
#   ./run.sh service          InstallService, until Ctrl+C
#   ./run.sh reboothandler    RebootHandler
#   ./run.sh setup            Setup_DSC
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
pshome=$(cd "$root" && dotnet pwsh -NoProfile -NoLogo -Command '$PSHOME')
export PSModulePath="$pshome/Modules:$root/stubs:$root/out/WindowsPowerShell/Modules"
bin=bin/Debug/net10.0
part=${1:?usage: run.sh pwsh|service|reboothandler|setup}
shift
mkdir -p "$root/out"
cd "$root/out"
case "$part" in
  pwsh)
    init='Import-PackageProvider DivarIP > $null'
    if [ $# -gt 0 ]; then exec dotnet pwsh -NoProfile -NoLogo -Command "$init; $*"; fi
    exec dotnet pwsh -NoLogo -NoExit -Command "$init" ;;
  service)
    # Process.Start names "C:\Windows\System32\shutdown.exe", one plain file name here.
    ln -sf "$root/stubs/shutdown.sh" 'C:\Windows\System32\shutdown.exe'
    exec dotnet "$root/002_InstallService/$bin/InstallService.dll" ;;
  reboothandler) exec dotnet "$root/003_RebootHandler/$bin/RebootHandler.dll" ;;
  setup) exec dotnet "$root/004_SetupDSC/$bin/Setup_DSC.dll" ;;
  *) echo "unknown part: $part" >&2; exit 2 ;;
esac
