#!/usr/bin/env bash
# Builds the kernel32 stand-in (kernel32.c) and maps kernel32.dll to it in Mono's per-user
# config, ~/.mono/config, which takes precedence over /etc/mono/config.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -O2 -Wall -o "$here/libkernel32.so" "$here/kernel32.c"
config="$HOME/.mono/config"
mkdir -p "$(dirname "$config")"
map="<dllmap dll=\"kernel32.dll\" target=\"$here/libkernel32.so\"/>"
if [ ! -f "$config" ]; then
  printf '<configuration>\n\t%s\n</configuration>\n' "$map" > "$config"
else
  # Replaces an earlier mapping of kernel32.dll and keeps the rest of the file.
  grep -v 'dllmap dll="kernel32.dll"' "$config" | sed "s|</configuration>|\t${map}\n</configuration>|" > "$config.new"
  mv "$config.new" "$config"
fi
echo "kernel32.dll -> $here/libkernel32.so (in $config)"
