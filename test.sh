#!/bin/sh
# Builds the tray and runs all its tests: ./test.sh (starts Xvfb itself when no DISPLAY is set).
set -e
[ -n "$DISPLAY" ] || exec xvfb-run -a "$0" "$@"
dotnet build "$(dirname "$0")/tests/TwoDoTray.Tests" -nologo -v q
setup_only=1
. "$(dirname "$0")/run.sh"
dotnet test "$root/tests/TwoDoTray.Tests" --no-build -nologo
