#!/usr/bin/env bash
# Builds DescargaSAT, the stand-ins in stubs/ and the tests, and runs the tests under Mono in Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
rm -f TestResults.xml
dotnet build tests/DescargaSAT.Tests/DescargaSAT.Tests.csproj -nologo -v q
cd tests/DescargaSAT.Tests/bin/Debug/net48
LANG=es_MX.UTF-8 MONO_IOMAP=all xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    DescargaSAT.Tests.dll -noappdomain -xml ../../../../../TestResults.xml
