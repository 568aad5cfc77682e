#!/usr/bin/env bash
# Builds the whole solution, then runs every test under Mono with xunit's console runner.
set -eo pipefail
cd "$(dirname "$0")"
dotnet build mHome.slnx -nologo -v q
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
export MONO_IOMAP=all
# serial device stand-ins are pseudo-terminals: the modem-line stand-in lets SerialPort open them
export LD_PRELOAD="$PWD/out/server/libptyshim.so"
mono "$runner" out/tests/mHome.Tests.dll -parallel none "$@"
