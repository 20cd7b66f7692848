#!/bin/sh
# Builds the program and its tests, starts the directory stand-in and runs the tests under Mono
# and Xvfb, with the registry and the agent store kept in a temporary folder.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/SendAsGroup.Tests.csproj
TMP=$(mktemp -d)
export MONO_REGISTRY_PATH="$TMP" TRANSPORT_AGENTS_FILE="$TMP/agents.txt" MONO_IOMAP=all
export SENDASGROUP_LDAP_PATH=$(stubs/slapd.sh 3891)
trap 'pkill -f "ldap://127.0.0.1:3891/" || true' EXIT
xvfb-run -a mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Debug/net48/SendAsGroup.Tests.dll -parallel none "$@"
