#!/usr/bin/env bash
# Starts the stand-ins from stubs/ (unless they already run) and then the launcher pointed at them.
# Without a display it starts Xvfb (Debian's xvfb package). Arguments go to the launcher, e.g.
#   ./run.sh --game dayz dayzplatform://server/dz-001
set -euo pipefail
cd "$(dirname "$0")"
run=.run
mkdir -p "$run"
api_port=5080
master_port=27011

dotnet build -v q -nologo src/Launcher.Desktop.csproj -o "$run/app" >/dev/null
rm -rf "$run/steam" && cp -a stubs/steam "$run/steam"
if ! (exec 3<>"/dev/tcp/127.0.0.1/$api_port") 2>/dev/null; then
  dotnet build -v q -nologo stubs/PlatformApi -o "$run/PlatformApi" >/dev/null
  dotnet build -v q -nologo stubs/GameServers -o "$run/GameServers" >/dev/null
  dotnet "$run/PlatformApi/PlatformApi.dll" --urls "http://127.0.0.1:$api_port" >"$run/platform-api.log" 2>&1 &
  dotnet "$run/GameServers/GameServers.dll" --master-port "$master_port" >"$run/game-servers.log" 2>&1 &
  trap 'kill $(jobs -p) 2>/dev/null || true' EXIT
  for _ in $(seq 50); do (exec 3<>"/dev/tcp/127.0.0.1/$api_port") 2>/dev/null && break; sleep 0.2; done
fi

export LAUNCHER_API_URL="http://127.0.0.1:$api_port/"
export LAUNCHER_STEAM_PATH="$PWD/$run/steam"
export LAUNCHER_STEAM_MASTER="127.0.0.1:$master_port"
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77
  pgrep -f "Xvfb $DISPLAY" >/dev/null || { Xvfb "$DISPLAY" -screen 0 1400x900x24 >/dev/null 2>&1 & sleep 1; }
fi
set +e
dotnet "$run/app/Launcher.Desktop.dll" "$@"
code=$?
echo "launcher exited with code $code"
exit $code
