#!/usr/bin/env bash
# Builds everything, starts the SQL Server stand-in and runs every test under Mono, in Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build U8DBTool.slnx -nologo -v q
bash stubs/start-sqlserver.sh
packages=$(dotnet nuget locals global-packages --list | sed "s/^global-packages: //")
runner=${packages%/}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
xvfb-run -a mono "$runner" tests/bin/Debug/net48/U8DBTool.Tests.dll -noshadow
