#!/bin/bash
# Builds the program and its tests, then runs every test under Mono inside a virtual X display.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -nologo -v q tests/NiceVideoMaker.Tests.csproj
export XDG_CONFIG_HOME="$(mktemp -d)" MONO_IOMAP=all
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe)"
xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" tests/bin/Debug/net48/NiceVideoMaker.Tests.dll -noshadow "$@"
