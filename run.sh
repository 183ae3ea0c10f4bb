#!/usr/bin/env bash
# bash run.sh test        installs what this machine lacks, builds, and runs all tests under Xvfb.
# bash run.sh start [ARGS] builds, starts the stand-in server when it is not running, and starts the program
#                         (on $DISPLAY, else under Xvfb) with stubs/ on PATH and LD_LIBRARY_PATH.
set -euo pipefail
cd "$(dirname "$0")"
need=()
for package in mono-devel xvfb xauth libarchive-tools fonts-nanum ca-certificates-mono gcc git openssl; do
	dpkg -s "$package" > /dev/null 2>&1 || need+=("$package")
done
if ((${#need[@]})); then apt-get update && DEBIAN_FRONTEND=noninteractive apt-get install -y "${need[@]}"; fi
for library in user32 dwmapi; do [ -f stubs/lib$library.so ] || gcc -shared -fPIC -o stubs/lib$library.so stubs/win32.c; done
# The release host's certificate for localhost: made once for this machine, trusted by it (and so by Mono),
# and copied into stubs/ for the stand-in server.
store=/usr/local/share/ax-devserver
if [ ! -f $store/localhost.crt ]; then
	mkdir -p $store
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/O=AX devserver $(date +%s)" -addext subjectAltName=DNS:localhost -keyout $store/localhost.key -out $store/localhost.crt 2> /dev/null
	cp $store/localhost.crt /usr/local/share/ca-certificates/ax-devserver-localhost.crt
	update-ca-certificates > /dev/null
fi
cp $store/localhost.crt $store/localhost.key stubs/
export PATH="$PWD/stubs:$PATH" LD_LIBRARY_PATH="$PWD/stubs${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
case "${1:-}" in
	test) xvfb-run -a dotnet test tests ;;
	start)
		shift
		dotnet build src -v q -nologo
		if ! (exec 3<> /dev/tcp/localhost/8780) 2> /dev/null; then
			nohup node stubs/devserver.mjs --data "$HOME/.local/share/ax-devserver" > "${TMPDIR:-/tmp}/ax-devserver.log" 2>&1 &
			sleep 1
		fi
		if [ -n "${DISPLAY:-}" ]; then exec mono src/bin/Debug/net48/AXDeveloper.exe "$@"; fi
		exec xvfb-run -a mono src/bin/Debug/net48/AXDeveloper.exe "$@" ;;
	*) echo "usage: bash run.sh test | start [ARGS]" >&2; exit 2 ;;
esac
