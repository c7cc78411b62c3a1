#!/usr/bin/env bash
# Starts the program on the device folder $WORKTIME_DEVICE (default ./device). HOME points at it too,
# since Mono reads the app's Personal folder (where the database lives) from HOME at start.
export WORKTIME_DEVICE=$(realpath -m "${WORKTIME_DEVICE:-device}")
export HOME=$WORKTIME_DEVICE
mkdir -p "$HOME"
exec mono "$(dirname "$0")/bin/Debug/net48/WorkTimeStart.exe"
