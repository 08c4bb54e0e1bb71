#!/usr/bin/env bash
# Runs a command on the device's screen: a 240x320 Xvfb display with matchbox-window-manager,
# which stands in for the Pocket PC shell that shows each program's window full screen. Sets
# MONO_IOMAP=all so the programs' backslash paths work. With DISPLAY already set, it uses that one.
# usage: stubs/screen.sh COMMAND [ARGS...]
set -u
export MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then exec "$@"; fi
for n in $(seq 90 140); do
  [ -e "/tmp/.X11-unix/X$n" ] || [ -e "/tmp/.X$n-lock" ] || break
done
Xvfb ":$n" -screen 0 240x320x24 -nolisten tcp >/dev/null 2>&1 &
xvfb=$!
export DISPLAY=":$n"
for _ in $(seq 50); do [ -e "/tmp/.X11-unix/X$n" ] && break; sleep 0.1; done
matchbox-window-manager -use_titlebar no >/dev/null 2>&1 &
wm=$!
trap 'kill $wm $xvfb 2>/dev/null' EXIT
"$@"
