#!/usr/bin/env bash
# Builds every project of the solution and runs the tests.
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
[ -x "$root/.tools/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$root/.tools"
mkdir -p /usr/share/chocolatey
ln -sf "$root/stubs/bin/Choco.exe" /usr/share/chocolatey/Choco.exe
dotnet test "$root/TelsaVik.MelviRio.slnx" -nologo
