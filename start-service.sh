#!/usr/bin/env bash
# Starts the service as its users run it: the build output in a folder named by the service's
# GUID, the SQL Server stand-in (if nothing listens on its port yet), the installer's settings,
# then DocumentGeneration.exe under mono-service in the foreground; SIGTERM stops it.
# Settings from the environment: RUN (run), PORT (14330), GUID, MONO_REGISTRY_PATH.
set -e
cd "$(dirname "$0")"
RUN="$(mkdir -p "${RUN:-run}" && cd "${RUN:-run}" && pwd)"
PORT="${PORT:-14330}"
GUID="${GUID:-{6B0D1F5E-3A2C-4D7B-9E8F-0A1B2C3D4E5F\}}"

mkdir -p "$RUN/$GUID" "$RUN/eventlog"
cp -r src/bin/Debug/net48/. "$RUN/$GUID/"

if ! (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
    mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe "$PORT" "$RUN/alverel.db" > "$RUN/sqlserver.log" 2>&1 &
    for i in $(seq 100); do
        grep -q listening "$RUN/sqlserver.log" && break
        sleep 0.2
    done
fi

stubs/Installer/install-settings.sh "$GUID" "127.0.0.1,$PORT"

export MONO_EVENTLOG_TYPE="local:$RUN/eventlog"
exec mono-service --no-daemon -l:"$RUN/$GUID.lock" -d:"$RUN/$GUID" "$RUN/$GUID/DocumentGeneration.exe"
