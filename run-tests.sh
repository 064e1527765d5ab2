#!/bin/bash
# Builds both libraries, the tests and the SQL Server stand-in, starts the stand-in, runs every test
# under Mono, and stops the stand-in again.
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -nologo -v q
# The SQL Server stand-in (stubs/SqlServer) on 127.0.0.1:14330 with the Clinic schema; stopped on exit.
dotnet build stubs/SqlServer/SqlServer.csproj -nologo -v q
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll --port 14330 --schema db/Clinic.sql > /dev/null &
trap 'kill $(jobs -p) 2>/dev/null' EXIT
until (echo > /dev/tcp/127.0.0.1/14330) 2>/dev/null; do kill -0 $! || exit 1; sleep 0.2; done
mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe tests/bin/Debug/net48/Tests.dll -noshadow
