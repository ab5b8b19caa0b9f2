#!/usr/bin/env bash
# Builds RealTimeServer, its stand-ins and its tests, and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")/.."
export MONO_IOMAP=all
dotnet build tests/RealTimeServer.Tests -c Release -nologo -v q
dotnet build stubs/SqlServer -c Release -nologo -v q
dotnet build examples/RealTimeHost -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
out=tests/RealTimeServer.Tests/bin/Release/net48
set +e
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" "$out/RealTimeServer.Tests.dll" -noshadow "$@" | tee /tmp/rts-xunit.log
status=${PIPESTATUS[0]}
set -e
sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' /tmp/rts-xunit.log |
  awk '{ t += $1; e += $2; f += $3; s += $4 } END { printf "%d passed, %d failed, %d skipped\n", t - e - f - s, e + f, s }'
exit "$status"
