#!/usr/bin/env bash
# Starts the built program under Mono with the Windows host stand-ins of stubs/ (see README).
# The machine state is a working copy of stubs/winhost in ./winhost unless WINHOST_DIR is set;
# the registry (HKLM) is kept beside it. Switches are passed through: ./run.sh /install
set -e
top=$(cd "$(dirname "$0")" && pwd)
exe="$top/src/bin/Debug/net48/Zenvatra.exe"
[ -f "$exe" ] || dotnet build "$top/Zenvatra.slnx" -v:q
export WINHOST_DIR="${WINHOST_DIR:-$top/winhost}"
[ -d "$WINHOST_DIR" ] || cp -r "$top/stubs/winhost" "$WINHOST_DIR"
export MONO_REGISTRY_PATH="${MONO_REGISTRY_PATH:-$WINHOST_DIR/registry}"
export MONO_IOMAP=all
if [ -n "$DISPLAY" ]; then
  exec mono "$exe" "$@"
fi
exec xvfb-run -a mono "$exe" "$@"
