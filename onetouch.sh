#!/usr/bin/env bash
# ./onetouch.sh test: builds the solution and runs all tests.
# ./onetouch.sh start: builds, starts the service stand-in (stubs/service) with the sample users
# unless one answers already, and starts the program.
# Both install Debian's mono-complete, libgdiplus and xvfb when they are missing.
set -euo pipefail
cd "$(dirname "$0")"
missing=$(for p in mono-complete libgdiplus xvfb; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  sudo=$([ "$(id -u)" = 0 ] || echo sudo)
  $sudo apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -qq $missing
fi
dotnet build OneTouch.sln
export MONO_IOMAP=all
case "${1:-}" in
  test)
    # The tests keep their configuration under a My Documents (HOME) of their own.
    HOME=$(mktemp -d) timeout 1200 xvfb-run -a dotnet test OneTouch.sln --no-build ;;
  start)
    if ! python3 -c "import urllib.request as u; u.urlopen('http://localhost:8765/latestversion.xml')" 2>/dev/null; then
      python3 stubs/service/service.py --port 8765 --users stubs/service/users.txt >> "${TMPDIR:-/tmp}/onetouch-service.log" 2>&1 &
      sleep 1
    fi
    cd OneTouch/bin/Debug/net48
    if [ -n "${DISPLAY:-}" ]; then mono OneTouch.exe; else xvfb-run -a mono OneTouch.exe; fi ;;
  *)
    echo "usage: $0 test|start" >&2
    exit 2 ;;
esac
