#!/usr/bin/env bash
# Builds the kernel32 and advapi32 stand-ins (kernel32.c, advapi32.c) and maps kernel32.dll and
# advapi32.dll to them in Mono's per-user config, ~/.mono/config, which takes precedence over
# /etc/mono/config.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
config="$HOME/.mono/config"
mkdir -p "$(dirname "$config")"
[ -f "$config" ] || printf '<configuration>\n</configuration>\n' > "$config"
for dll in kernel32 advapi32; do
  gcc -shared -fPIC -O2 -Wall -o "$here/lib$dll.so" "$here/$dll.c"
  map="<dllmap dll=\"$dll.dll\" target=\"$here/lib$dll.so\"/>"
  # Replaces an earlier mapping of the dll and keeps the rest of the file.
  grep -v "dllmap dll=\"$dll.dll\"" "$config" | sed "s|</configuration>|\t${map}\n</configuration>|" > "$config.new"
  mv "$config.new" "$config"
  echo "$dll.dll -> $here/lib$dll.so (in $config)"
done
