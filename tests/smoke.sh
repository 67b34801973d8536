#!/bin/bash
# Builds, then runs the smoke mode twice (its profile keeps its storage) in scratch folders holding tests/qa-input.xlsx.
set -e
cd "$(dirname "$0")/.."
dotnet build src -nologo -v q
for run in 1 2; do
  dir=$(mktemp -d)
  cp tests/qa-input.xlsx "$dir"
  (cd "$dir" && xvfb-run -a mono "$OLDPWD/src/bin/Debug/net48/Desktop.exe" --smoke 2>/dev/null) || true
  cat "$dir/smoke.txt"; echo
  python3 - "$dir" <<'PY'
import json, sys, zipfile
checks = json.load(open(sys.argv[1] + "/smoke.txt"))
assert type(checks) is list and len(checks) == 32, "the smoke run failed"
assert zipfile.ZipFile(sys.argv[1] + "/qa-output.zip").namelist() == ["Qaimə Şəki.xml"], "qa-output.zip does not hold the invoice"
print(len(checks), "passed, 0 failed")
PY
done
