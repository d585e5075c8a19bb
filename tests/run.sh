#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono with xunit's console runner, from the tests'
# output folder (so Assembly.GetEntryAssembly() is set, as GlobalSettings and Standalone expect).
set -eu
cd "$(dirname "$0")/.."
dotnet build DeltaPDF.sln -v q -nologo
# The WPF types that DeltaPDF.exe names load from copies of the reference assemblies (README).
refs=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')microsoft.netframework.referenceassemblies.net48/1.0.3/build/.NETFramework/v4.8
wpf=$(mktemp -d)
trap 'rm -rf "$wpf"' EXIT
for a in PresentationFramework PresentationCore WindowsBase System.Xaml UIAutomationProvider UIAutomationTypes ReachFramework WindowsFormsIntegration; do
    cp "$refs/$a.dll" "$wpf/"
done
perl -pi -e 's/ReferenceAssemblyAttribute/ReferenceAssemblyAttributX/g' "$wpf"/*.dll
export MONO_PATH="$wpf"
cd tests/DeltaPDF.Tests/bin/Debug/net48
mono xunit.console.exe DeltaPDF.Tests.dll -noappdomain -noshadow "$@"
