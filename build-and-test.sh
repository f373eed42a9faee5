#!/usr/bin/env bash
# Builds both programs (the WPF build also builds TormeVo and places it beside the shell) and runs
# both test suites: TormeVo's under Mono inside Xvfb, the shell's with dotnet test. Ends with one
# line that adds up both suites.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all

dotnet build -c Release 002_KsaRestaurantPosWpf/KsaRestaurantPos.Wpf.csproj
dotnet build -c Release 001_TormeVo/tests/TormeVo.Tests.csproj

log=$(mktemp -d)
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
status=0
xvfb-run -a mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  001_TormeVo/tests/bin/Release/net48/TormeVo.Tests.dll -noappdomain | tee "$log/tormevo.txt" || status=1
dotnet test -c Release 002_KsaRestaurantPosWpf/tests/KsaRestaurantPos.Wpf.Tests.csproj | tee "$log/wpf.txt" || status=1

# xunit console: "Total: 30, Errors: 0, Failed: 1, Skipped: 0"; dotnet test: "Failed: 1, Passed: 40, Skipped: 0, Total: 41".
read -r total failed skipped < <(sed -nE 's/.*Total: ([0-9]+), Errors: ([0-9]+), Failed: ([0-9]+), Skipped: ([0-9]+).*/\1 \2 \3 \4/p' "$log/tormevo.txt" \
  | awk '{t+=$1; f+=$2+$3; s+=$4} END {print t+0, f+0, s+0}')
read -r wpass wfailed wskipped < <(sed -nE 's/.*Failed: *([0-9]+), Passed: *([0-9]+), Skipped: *([0-9]+).*/\2 \1 \3/p' "$log/wpf.txt" \
  | awk '{p+=$1; f+=$2; s+=$3} END {print p+0, f+0, s+0}')
echo "Tests: $((total - failed - skipped + wpass)) passed, $((failed + wfailed)) failed, $((skipped + wskipped)) skipped"
exit $status
