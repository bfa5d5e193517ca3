#!/bin/bash
# Builds the solution and runs the xunit tests under Mono (with a virtual display).
set -euo pipefail
cd "$(dirname "$0")"
dotnet build Quavetia.slnx
export MONO_IOMAP=all
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/Quavetia.Tests.dll
