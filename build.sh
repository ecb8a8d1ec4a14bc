#!/usr/bin/env bash
# ./build.sh test: build and run the xunit tests under 32-bit Mono. ./build.sh example: build and run the example.
set -euo pipefail
cd "$(dirname "$0")"
M=$PWD/.mono32
if [ ! -x "$M/usr/bin/mono-sgen" ]; then
  dpkg --add-architecture i386
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel libc6:i386 zlib1g:i386 libgssapi-krb5-2:i386 >/dev/null
  [ "$(uname -m)" = x86_64 ] || DEBIAN_FRONTEND=noninteractive apt-get install -y -qq qemu-user >/dev/null
  rm -rf "$M.tmp" && mkdir -p "$M.tmp" && (cd "$M.tmp" && apt-get download -qq mono-runtime-sgen:i386 mono-runtime-common:i386)
  for d in "$M.tmp"/*.deb; do dpkg -x "$d" "$M"; done
  sed "s|\$mono_libdir|$M/usr/lib|g" "$M/etc/mono/config" > "$M/config"
  rm -rf "$M.tmp"
fi
run() {
  export MONO_CONFIG=$M/config
  if [ "$(uname -m)" = x86_64 ]; then "$M/usr/bin/mono-sgen" "$@"; else QEMU_LD_PREFIX=/ qemu-i386 "$M/usr/bin/mono-sgen" "$@"; fi
}
case "${1:-test}" in
  test)
    dotnet build tests -c Release -v q -nologo
    rc=0
    run "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.x86.exe" tests/bin/Release/net48/Module1.Tests.dll -noshadow > "$M/tests.log" || rc=$?
    cat "$M/tests.log"
    awk -F'[:,] *' '/Total:/ { print "xunit: " $2 - $4 - $6 - $8 " passed, " $4 + $6 " failed, " $8 " skipped" }' "$M/tests.log"
    exit $rc ;;
  example)
    dotnet build example -c Release -v q -nologo
    run example/bin/Release/net48/Example.exe ;;
esac
