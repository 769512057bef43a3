#!/usr/bin/env bash
# Builds both parts and the tests, then runs all tests under Mono and Xvfb.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build Program.slnx
rm -f tests/bin/xunit.xml
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -noshadow -xml tests/bin/xunit.xml
