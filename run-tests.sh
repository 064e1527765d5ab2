#!/bin/bash
# Builds both libraries and the tests, then runs every test under Mono.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Tests.dll -noshadow
