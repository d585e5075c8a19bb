#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono with xunit's console runner, from the tests'
# output folder (so Assembly.GetEntryAssembly() is set, as GlobalSettings and Standalone expect).
set -eu
cd "$(dirname "$0")/.."
dotnet build DeltaPDF.sln -v q -nologo
cd tests/DeltaPDF.Tests/bin/Debug/net48
mono xunit.console.exe DeltaPDF.Tests.dll -noappdomain -noshadow "$@"
