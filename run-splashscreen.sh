#!/usr/bin/env bash
# Starts the Splashscreen program here, against the stand-ins in stubs/: builds, starts the PelraNo
# stand-in on 127.0.0.1:8231 with the example device configuration (serving artifacts/components, where
# the DalleVio example is built), puts the recording `shutdown` first on PATH, and runs the program under
# xvfb-run mono in artifacts/run. Esc in the window (or Ctrl+C) ends it. Set XVFB_RUN="" to use your display.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ZenvoNor.slnx -v q -nologo >/dev/null
out="$PWD/DynamicLoader/Splashscreen/bin/Debug/net48"
mkdir -p artifacts/run
mono stubs/PelraNoServer/bin/Debug/net48/PelraNoServer.exe 8231 stubs/PelraNoServer/device-config.json \
  stubs/PelraNoServer/orders.json artifacts/components > artifacts/run/pelrano.log 2>&1 &
server=$!
trap 'kill $server 2>/dev/null' EXIT
export PATH="$PWD/stubs:$PATH" SHUTDOWN_RECORD="$PWD/artifacts/run/shutdown.record"
export LD_LIBRARY_PATH="$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
cd artifacts/run
status=0
${XVFB_RUN-xvfb-run -a -s "-screen 0 1280x800x24"} mono "$out/ZenvoNor.Win32.Splashscreen.exe" "$@" || status=$?
# A client restart is a new process: the stand-in stays up while one runs.
while pgrep -f ZenvoNor.Win32.Splashscreen.exe >/dev/null; do sleep 1; done
exit $status
