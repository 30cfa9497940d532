#!/usr/bin/env bash
# Builds every program, library and stand-in, then runs the tests (Mono, under Xvfb).
set -euo pipefail
cd "$(dirname "$0")"
bash stubs/winhost/make-config.sh
export MONO_CONFIG="$PWD/stubs/winhost/mono.config" MONO_IOMAP=all
dotnet build JalviDex.slnx -nologo -v q
# The filtering proxy stand-in as native programs, so that it runs under the process names the
# programs look for (eltaBexProxy, 3EyesProxy) and not as "mono".
proxy=stubs/proxy/bin/Debug/net48
mkdir -p "$proxy/linux"
for name in eltaBexProxy 3EyesProxy; do
  mkbundle --simple -o "$proxy/linux/$name.exe" "$proxy/eltaBexProxy.exe" -L "$proxy" -L /usr/lib/mono/4.5 --deps \
    --machine-config /etc/mono/4.5/machine.config --config "$MONO_CONFIG" > /dev/null
done
xvfb-run -a dotnet test tests/Tests.csproj --no-build -nologo "$@"
