#!/usr/bin/env bash
# Builds the receiver, its stand-ins and the tests, then runs every test under Xvfb and Mono, with
# HOME at a fresh temporary folder (the receiver resolves its per-user folders from HOME once per
# process).
set -euo pipefail
repo=$(cd "$(dirname "$0")/.." && pwd)
bash "$repo/stubs/prepare.sh"
dotnet build "$repo/tests/CryoRadioReceiver.Tests" -c Release -nologo -v quiet
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}"
export DOTNET_CLI_HOME="$HOME" DOTNET_NOLOGO=1 DOTNET_CLI_TELEMETRY_OPTOUT=1
export MONO_IOMAP=all LD_LIBRARY_PATH="$repo/stubs/winmm${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
HOME=$(mktemp -d) xvfb-run -a dotnet test "$repo/tests/CryoRadioReceiver.Tests" -c Release --no-build -nologo
