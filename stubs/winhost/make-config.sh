#!/usr/bin/env bash
# Builds libwinhost.so and writes mono.config: Mono's own config plus the dllmap that sends the
# Windows host calls the programs make to it. Start commands and tests name it in MONO_CONFIG.
set -e
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -o "$here/libwinhost.so" "$here/winhost.c"
lib="$here/libwinhost.so"
entries="  <dllmap dll=\"wtsapi32.dll\" target=\"$lib\"/>
  <dllmap dll=\"user32.dll\" target=\"$lib\"/>
  <dllmap dll=\"wininet.dll\" target=\"$lib\"/>
  <dllmap dll=\"advapi32.dll\" target=\"$lib\"/>
  <dllmap dll=\"userenv.dll\" target=\"$lib\"/>
  <dllmap dll=\"kernel32.dll\">"
for f in WTSGetActiveConsoleSessionId CloseHandle; do
  entries="$entries
    <dllentry dll=\"$lib\" name=\"$f\" target=\"$f\"/>"
done
entries="$entries
  </dllmap>"
sed '/<\/configuration>/d' /etc/mono/config > "$here/mono.config"
printf '%s\n</configuration>\n' "$entries" >> "$here/mono.config"
