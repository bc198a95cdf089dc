#!/usr/bin/env bash
# Builds the tests and runs them under Mono and Xvfb, with the stand-ins started by
# stubs/with-stubs.sh; the launcher's data folders point at a fresh temporary folder.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/FendaNix.Tests.csproj -v q -nologo
export XDG_CONFIG_HOME=$(mktemp -d) XDG_DATA_HOME=$(mktemp -d)
export FENDANIX_STUB_SERVER="$PWD/tests/paid_services.py" FENDANIX_GAME_LOG="$XDG_DATA_HOME/game-command.txt" FENDANIX_BROWSER_LOG="$XDG_DATA_HOME/browser.txt"
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
bash stubs/with-stubs.sh xvfb-run -a -s "-screen 0 1400x900x24" mono "$runner" tests/bin/Debug/net48/FendaNix.Tests.dll -parallel none -noshadow "$@"
