#!/bin/sh
# Builds build/Setup.exe with the payload zip embedded as the resource "payload".
# "./build.sh test" also builds build/SetupTests.dll from the tests and runs it.
set -e
cd "$(dirname "$0")"
rm -rf build && mkdir -p build/payload/Customer
cp -R src/payload/. build/payload/
mcs -target:winexe -r:System.Windows.Forms -r:System.Drawing -out:"build/payload/Customer/DalvoLor Titler Manager.exe" stubs/Manager.cs
(cd build/payload && zip -qr ../payload.zip .)
refs="-r:System.Windows.Forms -r:System.Drawing -r:System.IO.Compression -r:System.IO.Compression.FileSystem -resource:build/payload.zip,payload"
mcs -target:winexe $refs -out:build/Setup.exe src/Setup.cs
if [ "$1" = test ]; then
    mcs -target:library $refs -pkg:nunit -out:build/SetupTests.dll src/Setup.cs tests/*.cs
    nunit-console -nologo -noshadow -noresult build/SetupTests.dll
fi
