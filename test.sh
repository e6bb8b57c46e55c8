#!/usr/bin/env bash
# Builds everything and runs all tests under Mono, installing first what the machine lacks.
set -euo pipefail
cd "$(dirname "$0")"

need=()
command -v mono >/dev/null || need+=(mono-devel)
[ -e /usr/lib/mono/4.5/System.Windows.Forms.dll ] || [ -e /usr/lib/mono/gac/System.Windows.Forms ] || need+=(libmono-system-windows-forms4.0-cil)
compgen -G "/usr/lib/libgdiplus.so*" >/dev/null || compgen -G "/usr/lib/*/libgdiplus.so*" >/dev/null || need+=(libgdiplus)
command -v xvfb-run >/dev/null || need+=(xvfb)
command -v xauth >/dev/null || need+=(xauth)
[ -e /usr/share/fonts/truetype/wqy/wqy-microhei.ttc ] || need+=(fonts-wqy-microhei)
if [ ${#need[@]} -gt 0 ]; then
  SUDO=""; [ "$(id -u)" -eq 0 ] || SUDO=sudo
  $SUDO apt-get update -qq
  DEBIAN_FRONTEND=noninteractive $SUDO apt-get install -y -qq mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb xauth fonts-wqy-microhei >/dev/null
fi

dotnet build PrideDor.sln -c Debug -nologo -v q
runner="$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export MONO_IOMAP=all
xvfb-run -a mono "$runner" tests/PrideDor.WordAddIn.Tests/bin/Debug/net48/PrideDor.WordAddIn.Tests.dll -noshadow "$@"
