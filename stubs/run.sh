#!/usr/bin/env bash
# Starts BCReport under Mono with its stand-ins: the analyzer (analyzer.py, on a pseudo-terminal
# linked at /dev/ttyUSB-COM9 with ptyioctl.so giving it a serial port's modem lines) and, as the
# printer, CUPS with its cups-pdf queue. Run as root (the /dev link, cupsd).
# Usage: stubs/run.sh [analyzer data file]   (default: stubs/analyzer-bc8000.txt)
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
data=$(realpath "${1:-$here/analyzer-bc8000.txt}")

gcc -shared -fPIC -o "$here/ptyioctl.so" "$here/ptyioctl.c" -ldl
dotnet build "$here/../src" -nologo -v q
pgrep -x cupsd >/dev/null || cupsd
lpstat -p PDF >/dev/null 2>&1 || { lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd; lpadmin -d PDF; }

pids=()
trap 'kill "${pids[@]}" 2>/dev/null; rm -f /dev/ttyUSB-COM9' EXIT
socat pty,raw,echo=0,link=/dev/ttyUSB-COM9 "EXEC:python3 $here/analyzer.py $data,pty,raw,echo=0" & pids+=($!)
if [ -z "${DISPLAY:-}" ]; then
    Xvfb :99 & pids+=($!)
    export DISPLAY=:99
fi
sleep 1

# The program keeps its files in c:\Torrinex\ under the working directory (a plain name under Mono).
mkdir -p "$here/../run" && cd "$here/../run"
LD_PRELOAD="$here/ptyioctl.so" mono "$here/../src/bin/Debug/net48/BCReport.exe"
