#!/bin/bash
# Starts the program on this machine as a user would start it on Windows, with a stand-in GOES
# transmitter on COM3: builds src, copies the build output into a folder whose path is upper-case
# from the root (ManagerProperties upper-cases the hex file's path, as Windows ignores case), starts
# stubs/goes_transmitter.py there with this script's arguments (default: a G6, device id G61,
# firmware 2.3), then the program through stubs/host.sh; the transmitter stops when the program
# exits. UPDATER_DIR chooses the folder (default /DEVICEFIRMWAREUPDATERPC).
#   stubs/start.sh                                 a G6 (G61) with firmware 2.3
#   stubs/start.sh --device-id G5 --firmware 2.5   a G5
#   stubs/start.sh --silent-application            a G6 whose application never answers
set -eu
repo=$(cd "$(dirname "$0")/.." && pwd)
dir=${UPDATER_DIR:-/DEVICEFIRMWAREUPDATERPC}
dotnet build "$repo/src" -nologo -v quiet
mkdir -p "$dir"
cp -r "$repo/src/bin/Debug/net48/." "$dir"
cd "$dir"
python3 "$repo/stubs/goes_transmitter.py" COM3 --output "$dir/received.bin" "$@" &
transmitter=$!
trap 'kill $transmitter 2>/dev/null; wait $transmitter 2>/dev/null || true' EXIT
"$repo/stubs/host.sh" mono DeviceFirmwareUpdaterPC.exe
