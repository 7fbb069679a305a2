#!/usr/bin/env bash
# Builds everything and runs all tests: the .NET tests, then the Windows Forms client's tests under Mono
# and Xvfb (as root: TUN mode and network namespaces need it).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build GarlaTix.sln
dotnet test GarlaTix.sln --no-build
gui=tests/GarlaTix.GuiTests/bin/Debug/net48
home=$(mktemp -d)
# The test that exits the application runs in a process of its own: Application.Exit ends Mono's message loop.
for part in "-notrait Category=Exit" "-trait Category=Exit"; do
  xvfb-run -a -s "-screen 0 1024x768x24" env HOME="$home" MONO_IOMAP=all PATH="$PWD/stubs/bin:$PATH" \
    mono "$gui/xunit.console.exe" "$gui/GarlaTix.GuiTests.dll" -parallel none -noappdomain $part
done
