#!/bin/bash
# Builds the solution and runs the xunit tests under Mono (with a virtual display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Quavetia.slnx
export MONO_IOMAP=all
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: *//')
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/Quavetia.Tests.dll
