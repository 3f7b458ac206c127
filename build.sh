#!/usr/bin/env bash
# Builds the three parts with their stand-ins, then runs every test.
set -euo pipefail
cd "$(dirname "$0")"
log=$(mktemp)
rc=0   # a failing runner sets it; the other runner and the closing line still run
dotnet build BingBong.slnx -c Release
dotnet test tests/BingBongAI.Tests -c Release --no-build 2>&1 | tee "$log" || rc=1
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe" \
  tests/BingBongVoice.Tests/bin/Release/net48/BingBongVoice.Tests.dll \
  tests/BingBongHelper.Tests/bin/Release/net48/BingBongHelper.Tests.dll 2>&1 | tee -a "$log" || rc=1
# One closing line for both runners: dotnet test's "Failed: F, Passed: P" and xunit's "GRAND TOTAL: T E F S".
awk '/Failed: *[0-9]+, Passed: *[0-9]+/ { gsub(/,/, ""); for (i = 1; i <= NF; i++) { if ($i == "Failed:") f += $(i+1); if ($i == "Passed:") p += $(i+1) } }
     /GRAND TOTAL:/ { p += $3 - $4 - $5 - $6; f += $4 + $5 } END { print p " passed, " f " failed" }' "$log"
rm -f "$log"
exit $rc
