#!/usr/bin/env bash
# Builds the stand-ins and the three parts, and lays out the game folder in game/:
#   game/ScriptHost.exe, game/ScriptHookVDotNet3.dll  the host stand-in and the API stand-in
#   game/scripts/*.dll and sample configs            the parts, as the host loads them
# With "test", it also builds and runs the tests; "test -method NAME" or "test -class NAME" runs some of them.
# BUILD_SLOT=name builds into game.name/ (and obj.name/, bin.name/), so that builds can run side by side.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
game=game${BUILD_SLOT:+.$BUILD_SLOT}
quiet="-nologo -v q -clp:NoSummary"

dotnet build stubs/ScriptHost/ScriptHost.csproj $quiet -o "$game"
for part in 001_part/LiveryChanger.csproj 002_part/ParkedCarReplacement.csproj 003_SixStar/SixStarResponse.csproj; do
	dotnet build "$part" $quiet
done

# SixStarResponse's native stand-ins (stubs/native), built with gcc beside SixStarResponse.dll: the Windows INI
# calls it imports from "kernel32" and its auxiliary game plugin "RDE_Auxiliary.asi"; Mono finds each as lib<name>.so.
mkdir -p "$game/scripts"
gcc -O2 -Wall -shared -fPIC -o "$game/scripts/libkernel32.so" stubs/native/kernel32.c
gcc -O2 -Wall -shared -fPIC -pthread -o "$game/scripts/libRDE_Auxiliary.asi.so" stubs/native/rde_auxiliary.c

# The parts name their folders the Windows way (Scripts\LiveryChanger); on this file system those are
# other names, so the game folder gets them as links to the real folders.
ln -sfn scripts "$game/Scripts"
ln -sfn scripts/LiveryChanger "$game/Scripts\\LiveryChanger"
ln -sfn scripts/SixStarResponse "$game/scripts\\SixStarResponse"

if [ "${1:-}" = "test" ]; then
	shift
	dotnet build tests/Tests.csproj $quiet
	runner=$(find "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48" -name xunit.console.exe | head -n 1)
	GAME_DIR="$PWD/$game" mono "$runner" "tests/bin${BUILD_SLOT:+.$BUILD_SLOT}/Debug/net48/Tests.dll" -parallel none "$@"
fi
