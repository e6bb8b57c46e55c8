#!/usr/bin/env bash
# Starts the add-in in the host example (the stand-in for Word): ./start.sh [file.docx]
# Builds when needed. Where there is no display, prefix: xvfb-run -a ./start.sh [file.docx]
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
host="$here/stubs/WordHost/bin/Debug/net48/WordHost.exe"
if [ ! -f "$host" ] || [ -n "$(find "$here/PrideDor.WordAddIn.Core" "$here/PrideDor.WordAddIn" "$here/stubs" \
     \( -name '*.cs' -o -name '*.csproj' -o -name '*.xml' -o -name '*.png' \) -newer "$host" -not -path '*/obj/*' -not -path '*/bin/*' -print -quit)" ]; then
  dotnet build "$here/stubs/WordHost/WordHost.csproj" -nologo -v q >&2
fi
args=()
[ $# -gt 0 ] && args=("$(realpath "$1")")
export MONO_IOMAP=all
exec mono "$host" "${args[@]}"
