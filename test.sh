#!/bin/bash
# Builds the whole solution and runs every test assembly under Mono with the xunit console runner.
set -eo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
dotnet build SPC.sln -nologo -v q
XUNIT="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
rc=0
for t in tests/*/bin/Debug/net48/*.Tests.dll; do
    xvfb-run -a mono "$XUNIT" "$t" -noshadow | tee /tmp/xunit.$$.log || rc=1
    grep -o 'Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*' /tmp/xunit.$$.log | tail -1 >> /tmp/xunit.$$.sum || true
done
awk -F'[:,] *' '{t+=$2; f+=$4+$6} END {print t-f " passed, " f " failed"}' /tmp/xunit.$$.sum
rm -f /tmp/xunit.$$.log /tmp/xunit.$$.sum
exit $rc
