#!/bin/bash
# Builds both programs, the stand-ins and the tests, then runs the tests under Mono on a virtual display.
set -e
cd "$(dirname "$0")"
export LAUNCHER_SERVER_IP=127.0.0.1 MONO_IOMAP=all
dotnet build tests/Tests.csproj -nologo -v q
packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
xvfb-run -a env LD_PRELOAD="$PWD/out/tests/libkernel32.so" \
    mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" out/tests/Tests.dll -noshadow "$@"
