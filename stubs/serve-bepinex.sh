#!/usr/bin/env bash
# Builds a stand-in BepInEx loader ZIP (the stand-in BepInEx.dll and placeholder loader files),
# prints the settings that point "Install BepInEx" at it, and serves it on 127.0.0.1:PORT.
set -euo pipefail
port=${1:?usage: serve-bepinex.sh PORT}
work=$(mktemp -d)
dotnet build "$(dirname "$0")/BepInEx/BepInEx.csproj" -o "$work/build" >/dev/null
mkdir -p "$work/loader/BepInEx/core" "$work/site"
cp "$work/build/BepInEx.dll" "$work/loader/BepInEx/core/BepInEx.dll"
: > "$work/loader/BepInEx/core/BepInEx.Preloader.dll"
: > "$work/loader/winhttp.dll"
echo 5.4.23.5 > "$work/loader/.doorstop_version"
printf '[General]\nenabled = true\ntarget_assembly = BepInEx\\core\\BepInEx.Preloader.dll\n' > "$work/loader/doorstop_config.ini"
(cd "$work/loader" && python3 -m zipfile -c "$work/site/BepInEx.zip" BepInEx winhttp.dll .doorstop_version doorstop_config.ini)
echo "RENROZO_BEPINEX_URL=http://127.0.0.1:$port/BepInEx.zip"
echo "RENROZO_BEPINEX_SHA256=$(sha256sum "$work/site/BepInEx.zip" | cut -d' ' -f1)"
exec python3 -m http.server --bind 127.0.0.1 --directory "$work/site" "$port"
