#!/usr/bin/env bash
# Builds the library, the stand-in, the tests and the example, then runs all tests under Xvfb
# (creating a Form needs a display).
set -euo pipefail
cd "$(dirname "$0")/.."
bash tests/make-certs.sh
dotnet build tests/Tests.csproj
dotnet build example/Example.csproj
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Debug/net48/Tests.dll
