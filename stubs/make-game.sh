#!/usr/bin/env bash
# Makes DIR a stand-in Renrozo game folder: the stand-in Renrozo.exe and a placeholder
# Renrozo_Data/Managed/Assembly-CSharp.dll.
set -euo pipefail
dir=${1:?usage: make-game.sh DIR}
dotnet build "$(dirname "$0")/Renrozo/Renrozo.csproj" -o "$dir" >/dev/null
mkdir -p "$dir/Renrozo_Data/Managed"
: > "$dir/Renrozo_Data/Managed/Assembly-CSharp.dll"
echo "Stand-in game folder: $(cd "$dir" && pwd)"
