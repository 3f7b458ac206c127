#!/usr/bin/env bash
# Builds the three parts with their stand-ins, then runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build BingBong.slnx -c Release
dotnet test tests/BingBongAI.Tests -c Release --no-build
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net452/xunit.console.exe" \
  tests/BingBongVoice.Tests/bin/Release/net48/BingBongVoice.Tests.dll \
  tests/BingBongHelper.Tests/bin/Release/net48/BingBongHelper.Tests.dll
