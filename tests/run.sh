#!/usr/bin/env bash
# Builds the program and its tests and runs every test under Mono, with a virtual display when there is none.
# Ends with "N passed, M failed" and a non-zero exit on any failure.
set -u
cd "$(dirname "$0")/.."
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null || ! fc-list 2>/dev/null | grep -q "Noto Sans CJK"; then
    apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth fonts-noto-cjk || exit 1
fi
dotnet build tests/TyranoTagScanner.Tests.csproj -c Release -v q -nologo || exit 1
state=$(mktemp -d)
display=()
[ -z "${DISPLAY:-}" ] && display=(xvfb-run -a)
# the runner runs from the test output, so that Application.StartupPath holds the program's files (the manual)
out=tests/bin/Release/net48
cp "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.* "$out/"
XDG_DATA_HOME="$state" FONTCONFIG_FILE="$PWD/stubs/fonts.conf" "${display[@]}" \
    mono "$out/xunit.console.exe" "$out/TyranoTagScanner.Tests.dll" -noappdomain > "$state/out.txt" 2>&1
rc=$?
cat "$state/out.txt"
summary=$(grep -o "Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*" "$state/out.txt" | tail -n 1)
total=$(echo "$summary" | sed -n 's/Total: \([0-9]*\).*/\1/p'); total=${total:-0}
errors=$(echo "$summary" | sed -n 's/.*Errors: \([0-9]*\).*/\1/p'); errors=${errors:-0}
failed=$(echo "$summary" | sed -n 's/.*Failed: \([0-9]*\).*/\1/p'); failed=${failed:-0}
skipped=$(echo "$summary" | sed -n 's/.*Skipped: \([0-9]*\).*/\1/p'); skipped=${skipped:-0}
failed=$((failed + errors))
echo "$((total - failed - skipped)) passed, $failed failed"
[ "$rc" -eq 0 ] && [ "$failed" -eq 0 ] && [ "$total" -gt 0 ]
