#!/usr/bin/env bash
# Builds every program, library and stand-in, then runs the tests (Mono, under Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/winhost/make-config.sh
export MONO_CONFIG="$PWD/stubs/winhost/mono.config" MONO_IOMAP=all
dotnet build JalviDex.slnx -nologo -v q
xvfb-run -a dotnet test tests/Tests.csproj --no-build -nologo "$@"
