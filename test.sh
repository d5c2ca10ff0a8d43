#!/bin/bash
# The test command: builds everything, starts fresh stand-ins (stubs/up.sh), runs the tests under Xvfb, stops the stand-ins.
set -e
cd "$(dirname "$0")"
dotnet build -v q --nologo src
dotnet build -v q --nologo stubs/sqlserver
dotnet build -v q --nologo stubs/portal
export QUAMERO_STUBS=$(mktemp -d /tmp/quamero-test.XXXX)
source stubs/up.sh
trap stubs_down EXIT
set -o pipefail
xvfb-run -a dotnet test tests 2>&1 | tee "$QUAMERO_STUBS/test.log"
# The plain closing line CI reads.
grep -E 'Failed: +[0-9]+, Passed: +[0-9]+' "$QUAMERO_STUBS/test.log" | tail -1 | sed -E 's/.*Failed: +([0-9]+), Passed: +([0-9]+).*/\2 passed, \1 failed/'
