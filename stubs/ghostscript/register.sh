#!/usr/bin/env bash
# Does what Ghostscript's Windows installer does, for Debian's Ghostscript under Mono: records the
# installed version in the registry (Mono keeps HKEY_LOCAL_MACHINE as folders under
# /etc/mono/registry/LocalMachine/) with GS_DLL in a folder where gswin64c.exe and gswin32c.exe are
# links to /usr/bin/gs, so that GhostScriptFinder finds it. Run as root, after installing ghostscript.
set -euo pipefail
version=$(gs --version)
bin=/usr/local/lib/gpl-ghostscript/bin
key="/etc/mono/registry/LocalMachine/software/gpl ghostscript/$version"
mkdir -p "$bin" "$key"
ln -sf /usr/bin/gs "$bin/gswin64c.exe"
ln -sf /usr/bin/gs "$bin/gswin32c.exe"
printf '<values><value name="GS_DLL" type="string">%s/gsdll64.dll</value></values>\n' "$bin" > "$key/values.xml"
echo "Ghostscript $version registered: $bin"
