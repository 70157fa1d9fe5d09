# Sourced by test.sh and start.sh: the 32-bit Mono and a display.
mono32=/opt/mono32
export MONO_CONFIG=$mono32/config
export LD_LIBRARY_PATH=$mono32/usr/lib${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
# Module1 builds paths with backslashes.
export MONO_IOMAP=all
mono32() { "$mono32/usr/bin/mono-sgen" "$@"; }
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77
  if ! xdpyinfo -display "$DISPLAY" >/dev/null 2>&1; then
    Xvfb "$DISPLAY" -screen 0 1280x800x24 -nolisten tcp >/dev/null 2>&1 &
    xvfb_pid=$!
    sleep 1
  fi
fi
