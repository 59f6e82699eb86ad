#!/usr/bin/env bash
# Stand-in serial line with a stand-in card reader on it (the reader is a device these machines
# lack); not part of the program. Runs a command with the line attached:
#
#   stubs/reader-line.sh [--id N] [--model 0-3] [--legacy] [--echo] [--] command [args...]
#
# socat makes a pseudo-terminal, links it as $READER_PORT (default /dev/ttyUSB0, a name that Mono's
# SerialPort.GetPortNames lists) and runs ReaderStub, with the options given, on its far end. The
# command runs with READER_PORT set and with modem-lines.so preloaded, so that SerialPort.Open
# works on the pseudo-terminal. Builds the stand-in and the library where they are missing.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${READER_PORT:-/dev/ttyUSB0}
stub=$here/ReaderStub/bin/Debug/net48/ReaderStub.exe
library=$here/bin/modem-lines.so

options=()
while [ $# -gt 0 ]; do
    case "$1" in
        --legacy|--echo) options+=("$1"); shift ;;
        --id|--model) options+=("$1" "$2"); shift 2 ;;
        --) shift; break ;;
        *) break ;;
    esac
done

[ -f "$stub" ] || dotnet build "$here/ReaderStub/ReaderStub.csproj" -nologo -v quiet >&2
[ -f "$library" ] || { mkdir -p "$here/bin"; gcc -shared -fPIC -O2 -o "$library" "$here/modem-lines.c" -ldl; }

# A link left behind by an earlier run would stop socat; a real device is never removed.
[ -L "$port" ] && rm -f "$port"
socat PTY,link="$port",raw,echo=0 EXEC:"mono $stub${options[*]:+ ${options[*]}}" &
socat_pid=$!
trap 'kill $socat_pid 2>/dev/null; wait $socat_pid 2>/dev/null || true' EXIT
for _ in $(seq 100); do
    [ -e "$port" ] && break
    sleep 0.05
done
[ -e "$port" ] || { echo "reader-line: $port did not appear" >&2; exit 1; }

READER_PORT=$port LD_PRELOAD=$library${LD_PRELOAD:+:$LD_PRELOAD} "$@"
