#!/usr/bin/env bash
# Starts IxneMex under Mono with the stand-ins from stubs/ (see README): builds the program and the
# stand-ins, places the kernel32 stand-in and IxneMex.exe.config (its dllmap and the stand-ins'
# pins) beside the exe, stages the stand-in installer and helper archive in the setup's downloads
# folder, and runs the program with the arguments given, under xvfb-run where there is no display.
set -euo pipefail
root="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
out="$root/src/bin/Release/net48"
for project in src/IxneMex.csproj stubs/alretia/alretia.csproj stubs/opencode/OpenCode.csproj; do
  dotnet build "$root/$project" -c Release -nologo -v q >/dev/null || dotnet build "$root/$project" -c Release -nologo
done
gcc -shared -fPIC -O2 -o "$out/libkernel32.so" "$root/stubs/kernel32.c"
# Windows always has the roaming profile folder (ApplicationData) that LaunchContext probes.
mkdir -p "${XDG_CONFIG_HOME:-$HOME/.config}"

# The stand-ins go where PayloadDownloader finds an already-downloaded file: the downloads folder,
# under the last segment of the shipped URLs, pinned by their own SHA-256 and size.
setting() { sed -n "s|.*key=\"$1\" value=\"\([^\"]*\)\".*|\1|p" "$root/src/App.config"; }
downloads="${XDG_DATA_HOME:-$HOME/.local/share}/Alretia/OpenCodeSetup/0.1.0/downloads"
installer_url="$(setting OpenCodeInstallerUrl)"; helper_url="$(setting HelperUrl)"
installer="$downloads/${installer_url##*/}"; archive="$downloads/${helper_url##*/}"
mkdir -p "$downloads"
cp "$root/stubs/opencode/bin/Release/net48/OpenCode.exe" "$installer"
rm -f "$archive"; python3 -m zipfile -c "$archive" "$root/stubs/alretia/bin/Release/net48/alretia.exe"
pin() { sed -e "s|key=\"$1Sha256\" value=\"[^\"]*\"|key=\"$1Sha256\" value=\"$(sha256sum "$2" | cut -d' ' -f1)\"|" \
            -e "s|key=\"$1MaxBytes\" value=\"[^\"]*\"|key=\"$1MaxBytes\" value=\"$(stat -c %s "$2")\"|"; }
pin OpenCodeInstaller "$installer" < "$root/src/App.config" | pin Helper "$archive" \
  | sed -e 's|</configuration>|  <dllmap dll="kernel32.dll" target="libkernel32.so" />\n</configuration>|' > "$out/IxneMex.exe.config"

if [ -n "${DISPLAY:-}" ]; then exec mono "$out/IxneMex.exe" "$@"; fi
exec xvfb-run -a -s "-screen 0 1280x1024x24" mono "$out/IxneMex.exe" "$@"
