#!/usr/bin/env bash
# Builds the program, the stand-ins and the tests, then runs the tests under Mono on Xvfb.
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
cd "$top"
dotnet build Zenvatra.slnx -v:q -nologo
runner=$(ls "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
scratch=$(mktemp -d)
trap 'rm -rf "$scratch"' EXIT
status=0
MONO_IOMAP=all MONO_REGISTRY_PATH="$scratch/registry" xvfb-run -a -s "-screen 0 1280x1024x24" \
  mono "$runner" tests/bin/Debug/net48/Zenvatra.Tests.dll -noshadow -parallel none "$@" | tee "$scratch/out" || status=$?
grep -o "Total: [0-9]*, Errors: [0-9]*, Failed: [0-9]*, Skipped: [0-9]*" "$scratch/out" | tail -1 |
  awk -F'[:,] *' '{ printf "%d passed, %d failed, %d skipped\n", $2 - $6 - $8 - $4, $6 + $4, $8 }'
exit $status
