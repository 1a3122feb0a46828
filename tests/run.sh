#!/usr/bin/env bash
# Builds the solution, then runs every test under Mono: the forms under Xvfb, the whole run in a
# network namespace of its own with only loopback up, so that this machine's name resolves to
# 127.0.0.1 and nothing leaves the machine.
set -eo pipefail
cd "$(dirname "$0")/.."
dotnet build Backend.sln
export MONO_IOMAP=all
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
unshare -n sh -c "ip link set lo up && xvfb-run -a mono '$runner' tests/bin/Debug/net48/Tests.dll"
