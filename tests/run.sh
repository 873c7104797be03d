#!/bin/bash
# Builds the program and its tests, then runs every test under Mono inside a virtual X display.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build -nologo -v q tests/NiceVideoMaker.Tests.csproj
export XDG_CONFIG_HOME="$(mktemp -d)" MONO_IOMAP=all
runner="$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472" -name xunit.console.exe)"
log="$(mktemp)"
set +e
xvfb-run -a -s "-screen 0 1600x1000x24" mono "$runner" tests/bin/Debug/net48/NiceVideoMaker.Tests.dll -noshadow "$@" 2>&1 | tee "$log"
rc=${PIPESTATUS[0]}
# xunit's summary "Total: T, Errors: E, Failed: F, Skipped: S" as one plain closing line.
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$log" \
    | awk '{ print "tests: " $1 - $3 - $4 " passed, " $2 + $3 " failed" }'
exit $rc
