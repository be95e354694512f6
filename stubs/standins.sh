#!/usr/bin/env bash
# Stand-ins of the serial line (see README.md, Stand-ins).
#   standins.sh start   starts the ECR stand-in and the D-Reader stand-in (ecr.py, seeded from ecr_data.txt),
#                       each on the far end of a socat pseudo-terminal pair whose near end is linked at
#                       /dev/ttyUSB0 (ECR) and /dev/ttyUSB1 (D-Reader), where Mono's SerialPort lists them;
#                       builds the modem-lines library that a program opening those ports needs in LD_PRELOAD
#                       (its path: standins.sh preload). Started again, they begin afresh from the data file.
#   standins.sh stop    stops them.
set -e
here=$(cd "$(dirname "$0")" && pwd)
state=${TMPDIR:-/tmp}/sybedor-standins

stop() {
  for pidfile in "$state"/*.pid; do
    [ -f "$pidfile" ] && kill "$(cat "$pidfile")" 2>/dev/null || true
    rm -f "$pidfile"
  done
  rm -f /dev/ttyUSB0 /dev/ttyUSB1
}

case "$1" in
  start)
    stop
    mkdir -p "$state"
    gcc -shared -fPIC -o "$state/modemlines.so" "$here/modemlines.c" -ldl
    for device in ecr:0 reader:1; do
      role=${device%:*}
      socat pty,raw,echo=0,link=/dev/ttyUSB${device#*:} pty,raw,echo=0,link="$state/$role" > /dev/null 2>&1 &
      echo $! > "$state/$role-socat.pid"
      for i in $(seq 50); do [ -e "$state/$role" ] && [ -e /dev/ttyUSB${device#*:} ] && break; sleep 0.1; done
      python3 "$here/ecr.py" "$here/ecr_data.txt" "$state/$role" $([ "$role" = reader ] && echo --reader) > "$state/$role.log" 2>&1 &
      echo $! > "$state/$role.pid"
    done
    ;;
  stop)
    stop
    ;;
  preload)
    echo "$state/modemlines.so"
    ;;
  *)
    echo "usage: $0 start|stop|preload" >&2
    exit 2
    ;;
esac
