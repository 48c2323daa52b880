#!/bin/bash
# Builds everything and runs the xunit tests under Mono (the README's test command).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build stubs/TradosStudio/Host/TradosStudio.csproj -nologo -v q
dotnet build tests/IxdeVel.Tests.csproj -nologo -v q
PKG="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
export HOME="$(mktemp -d)" IXDEVEL_TM_CLEANER_STORAGE_DIR="$(mktemp -d)" MONO_IOMAP=all
cd bin
xvfb-run -a mono "$PKG/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" IxdeVel.Tests.dll -noshadow "$@"
