#!/usr/bin/env bash
# Starts one of the programs (main, update, sync, ticker) from bin/ the way the device would run it,
# with the stand-ins of stubs/: the device's screen (screen.sh: 240x320 Xvfb with a window manager,
# unless DISPLAY is set, and MONO_IOMAP=all for the device's backslash paths), the registry store ($TORSALIO_REGISTRY, default
# ~/.torsalio-registry), the content server behind the code's ConfigUrl through http_proxy (feeds on
# 127.0.0.1 go direct), and iexplore.exe on PATH. When no database is registered yet it copies
# temp.dat to the store's folder and registers it as DataSource, as ticker.exe does on a first start.
# usage: stubs/run.sh main|update|sync|ticker
set -eu
here=$(cd "$(dirname "$0")" && pwd)
bin="$here/../bin"
program="${1:?usage: stubs/run.sh main|update|sync|ticker}"
[ -f "$bin/$program.exe" ] || { echo "run: $bin/$program.exe not built (dotnet build tests)" >&2; exit 2; }
export TORSALIO_REGISTRY="${TORSALIO_REGISTRY:-$HOME/.torsalio-registry}"
port="${CONTENT_PORT:-8642}"
export http_proxy="http://127.0.0.1:$port" no_proxy="127.0.0.1,localhost"
export PATH="$here/bin:$PATH"
# A program that another starts as "folder\x.exe" sees no folder of its own on this host, so the
# loaders find its assemblies and the device libraries (libcoredll.so, libaygshell.so) through these.
export LD_LIBRARY_PATH="$bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_PATH="$bin"

key="$TORSALIO_REGISTRY/HKEY_LOCAL_MACHINE/SOFTWARE/Mobile-News/TorsaLio"
if [ ! -s "$key/DataSource" ]; then
  mkdir -p "$key"
  db="$TORSALIO_REGISTRY/torsalio.sdf"
  [ -f "$db" ] || cp "$bin/temp.dat" "$db"
  printf '%s' "$db" | iconv -t UTF-16LE > "$key/DataSource"
fi

server=""
if [ "${CONTENT_SERVER:-on}" = on ] && ! (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
  python3 "$here/server/content_server.py" --port "$port" &
  server=$!
  trap 'kill $server 2>/dev/null' EXIT
  sleep 1
fi

"$here/screen.sh" mono "$bin/$program.exe"
