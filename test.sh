#!/usr/bin/env bash
# Builds the program and runs its own regression suite (--self-test) under Mono and Xvfb, then a
# LAN autoconnect run and a USB probe against the wattmeter stand-in (stubs/wattmeter.py).
# Ends with the line "N passed, M failed" and a non-zero exit when anything failed.
set -u
cd "$(dirname "$0")"
repo=$PWD
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v socat >/dev/null || [ ! -d /usr/share/fonts/truetype/dejavu ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-complete xvfb xauth socat fonts-dejavu-core >/dev/null || exit 1
fi
dotnet build -c Release -nologo -v q || exit 1
export FONTCONFIG_FILE="$repo/stubs/fonts.conf"
run() { xvfb-run -a -s "-screen 0 1920x1080x24" env LD_PRELOAD="${preload:-}" mono outputs/ZalsaLia.exe "$@"; }
passed=0; failed=0
check() { if [ "$1" -eq 0 ]; then passed=$((passed + 1)); echo "PASS: $2"; else failed=$((failed + 1)); echo "FAIL: $2"; fi; }
rm -f verifiche/selftest.txt verifiche/errore.txt
run --self-test
if [ -f verifiche/selftest.txt ]; then
  cat verifiche/selftest.txt
  passed=$((passed + $(grep -c 'PASS: ' verifiche/selftest.txt)))
else
  [ -f verifiche/errore.txt ] && cat verifiche/errore.txt
  failed=$((failed + 1))
fi
# The stand-in runs use a copy of the program in a folder of their own, so their config/ and the
# COM16 link stay out of the repository.
work=$(mktemp -d); cp -r outputs "$work/"; mkdir -p "$work/config"; cd "$work"
port=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
printf '<?xml version="1.0"?>\n<Preferences><LanHost>127.0.0.1</LanHost><LastUsb>false</LastUsb><LanPort>%s</LanPort></Preferences>\n' "$port" > config/impostazioni.xml
python3 "$repo/stubs/wattmeter.py" --lan "$port" 2>/dev/null & meter=$!
sleep 0.5; run --test-autoconnect; status=$?
kill "$meter"; cat verifiche/autoconnect_live_1_62.txt; echo
grep -q 'LIVE=True' verifiche/autoconnect_live_1_62.txt; check $((status + $?)) "LAN autoconnect against the stand-in"
cc -shared -fPIC -o ptyshim.so "$repo/stubs/ptyshim.c" -ldl
socat pty,raw,echo=0,link=COM16 EXEC:"python3 $repo/stubs/wattmeter.py --serial --pep 50 --swr 1.3 --tx 60 --rx 0" & serial=$!
sleep 0.5; preload=$work/ptyshim.so run --probe-usb COM16; status=$?
kill "$serial"; head -5 verifiche/usb_reale.txt
grep -q 'PEP=50 SWR=1.3 ' verifiche/usb_reale.txt && ! grep -q 'Frames=0 ' verifiche/usb_reale.txt; check $((status + $?)) "USB probe through socat and the shim"
cd "$repo"; rm -rf "$work"
echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
