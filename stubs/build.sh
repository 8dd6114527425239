#!/usr/bin/env bash
# Builds the stand-ins of stubs/ into stubs/bin: the HID library (gcc) under the three names Mono
# looks for, System.Management.dll, and reg.exe, schtasks.exe and powershell.exe (mcs).
set -e
cd "$(dirname "$0")"
mkdir -p bin
gcc -shared -fPIC -O2 -Wall -o bin/libhidstub.so hid.c
for n in setupapi hid kernel32; do ln -sf libhidstub.so bin/lib$n.so; done
mcs -nologo -target:library -out:bin/System.Management.dll Management.cs
# Mono runs a managed .exe started with UseShellExecute by its bare name, from the current folder:
# the programs on PATH are therefore small scripts that hand over to the managed ones in bin/clr.
mkdir -p bin/clr
for n in Reg Schtasks Powershell; do
  l=$(echo $n | tr A-Z a-z)
  mcs -nologo -out:bin/clr/$l.exe $n.cs
  printf '#!/bin/sh\nexec mono "$(dirname "$0")/clr/%s.exe" "$@"\n' $l > bin/$l.exe
  chmod +x bin/$l.exe
done
