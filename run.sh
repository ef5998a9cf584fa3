#!/bin/bash
# ./run.sh test             installs what is missing, builds out/portable and runs the tests
# ./run.sh build            the same without the tests
# ./run.sh launcher         starts out/portable/Z Note.exe
# ./run.sh host [options]   starts out/portable/app/native/ZNoteHost.exe with the options given
# Programs run with the kernel32 stand-in preloaded, LocalApplicationData at out/data (where the
# Chrome stand-in is placed) and, when no DISPLAY is set, under Xvfb.
set -e
cd "$(dirname "$0")"
root=$PWD
out=$root/out
export MONO_IOMAP=all XDG_DATA_HOME=$out/data

build() {
    if ! command -v mkbundle >/dev/null || ! command -v xvfb-run >/dev/null || [ ! -e /usr/lib/mono/4.5/System.Web.Extensions.dll ]; then
        apt-get update -qq
        DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mono-devel libmono-system-web-extensions4.0-cil libmono-system-windows-forms4.0-cil xvfb xauth gcc >/dev/null
    fi
    rm -rf "$out/portable"
    mkdir -p "$out/portable/app/native" "$XDG_DATA_HOME/Google/Chrome/Application"
    gcc -shared -fPIC -O2 -Wall -o "$out/libkernel32.so" stubs/kernel32.c
    cp stubs/chrome.exe "$XDG_DATA_HOME/Google/Chrome/Application/chrome.exe"
    cp "stubs/Z Note.html" stubs/VERSION.txt "$out/portable/"
    for project in ZNote.PortableLauncher/ZNote.PortableLauncher.csproj ZNote.NativeHost/ZNote.NativeHost.csproj; do
        dotnet build -c Release -nologo -v q "$project"
    done
    bundle ZNote.PortableLauncher/bin/Release/net48/"Z Note.exe" "$out/portable/Z Note.exe"
    bundle ZNote.NativeHost/bin/Release/net48/ZNoteHost.exe "$out/portable/app/native/ZNoteHost.exe"
}

# A native executable names itself as the main module, as a Windows .exe does.
bundle() {
    mkbundle --simple --deps --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config -o "$2" "$1" >/dev/null
}

display() {
    if [ -n "$DISPLAY" ]; then LD_PRELOAD=$out/libkernel32.so "$@"; else xvfb-run -a env LD_PRELOAD="$out/libkernel32.so" "$@"; fi
}

case "$1" in
    test) build; LD_PRELOAD=$out/libkernel32.so ZNOTE_OUT=$out dotnet test -c Release -nologo tests/ZNote.Tests.csproj ;;
    build) build ;;
    launcher) display "$out/portable/Z Note.exe" ;;
    # From its own folder, since a bundled host's base directory is the working directory.
    host) shift; cd "$out/portable/app/native"; display ./ZNoteHost.exe "$@" ;;
    *) sed -n '2,7p' "$0"; exit 2 ;;
esac
