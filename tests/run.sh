#!/usr/bin/env bash
# Builds the tests, the AX stand-in and the example, runs the tests under Mono and ends with "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")/.."

dotnet build tests -c Debug -nologo -v q -clp:ErrorsOnly
dotnet build stubs/AxServer -c Debug -nologo -v q -clp:ErrorsOnly
dotnet build example -c Debug -nologo -v q -clp:ErrorsOnly

runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
set +e
# Without -noappdomain: the runner loads Tests.dll in its own AppDomain, whose base directory is
# tests/bin/Debug/net48 and whose configuration file is Tests.dll.config (with -noappdomain both
# would be the runner's, and the appSettings, mappings.xml and ax-data.json would not be found).
output="$(mono "$runner" tests/bin/Debug/net48/Tests.dll 2>&1)"
status=$?
set -e
printf '%s\n' "$output"

summary="$(printf '%s\n' "$output" | grep -Eo 'Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+, Skipped: [0-9]+' | tail -n 1 || true)"
if [ -z "$summary" ]; then
  echo "0 passed, 1 failed"
  exit 1
fi
read -r total errors failed skipped <<<"$(printf '%s\n' "$summary" | grep -Eo '[0-9]+' | tr '\n' ' ')"
echo "$((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
if [ "$status" -eq 0 ] && [ $((errors + failed)) -eq 0 ]; then exit 0; fi
exit 1
