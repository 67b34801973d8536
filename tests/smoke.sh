#!/bin/bash
# Builds the program and runs its smoke mode in a scratch folder holding a copy of tests/qa-input.xlsx; prints smoke.txt.
set -e
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
dir=$(mktemp -d)
cp tests/qa-input.xlsx "$dir"
(cd "$dir" && xvfb-run -a mono "$OLDPWD/src/bin/Debug/net48/Desktop.exe" --smoke 2>/dev/null) || true
cat "$dir/smoke.txt"; echo
! grep -q -e '^timeout$' -e 'Exception' "$dir/smoke.txt"
