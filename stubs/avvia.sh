#!/usr/bin/env bash
# Starts Yo PC Control under Mono with the stand-ins of stubs/: the HID library and devices, the WMI
# System.Management.dll (beside the exe), reg.exe, schtasks.exe and powershell.exe first on PATH,
# and the licence server that always refuses, on 127.0.0.1. Arguments go to the program as they are.
# YOPC_WMI, YOPC_ATTIVITA and YOPC_HID_DISPOSITIVI choose what the stand-ins answer (see README.md).
here=$(cd "$(dirname "$0")" && pwd)
exe="$here/../src/bin/Debug/net48/YoPCControl.exe"
[ -f "$here/bin/libhidstub.so" ] || "$here/build.sh" || exit 1
[ -f "$exe" ] || dotnet build "$here/../src/YoPCControl.csproj" >/dev/null || exit 1
cp "$here/bin/System.Management.dll" "$(dirname "$exe")/"
porta=${YOPC_PORTA_LICENZE:-18765}
python3 "$here/licenze.py" "$porta" 2>/dev/null & server=$!
trap 'kill $server 2>/dev/null' EXIT
export PATH="$here/bin:$PATH" LD_LIBRARY_PATH="$here/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" MONO_IOMAP=all
export YOPCCONTROL_API="http://127.0.0.1:$porta/api/yopccontrol/"
sleep 0.5
mono "$exe" "$@"
