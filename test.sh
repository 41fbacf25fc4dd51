#!/usr/bin/env bash
# Builds everything and runs all tests against a throwaway MariaDB (stubs/db.sh).
# Extra arguments go to dotnet test (e.g. --filter Settings). The last line is "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")"
out="$(mktemp)"
stubs/db.sh dotnet test SYNORA.slnx --nologo -v q -clp:ErrorsOnly "$@" 2>&1 | tee "$out"
rc=${PIPESTATUS[0]}
passed=$(grep -oE 'Passed: +[0-9]+' "$out" | awk '{s+=$2} END {print s+0}')
failed=$(grep -oE 'Failed: +[0-9]+' "$out" | awk '{s+=$2} END {print s+0}')
rm -f "$out"
[ "$rc" -ne 0 ] && [ "$failed" -eq 0 ] && failed=1
echo "$passed passed, $failed failed"
exit "$rc"
