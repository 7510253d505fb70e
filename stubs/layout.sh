#!/usr/bin/env bash
# Lays out a folder for the stand-ins; TEXT, when given, becomes game.pck (its first line is the
# exit code of the stand-in engine, further lines the update it stages):
#   stubs/layout.sh game DIR [TEXT]    the install folder: the stand-in engine.exe, padded with
#                                      zeros to RuntimeRelease.EngineSize
#   stubs/layout.sh server DIR [TEXT]  the stand-in update server's folder: the runtime archive,
#                                      a zip holding game/engine.exe, the same padded stand-in
set -e
here=$(cd "$(dirname "$0")" && pwd)
release=$here/../src/RuntimeRelease.cs
size=$(sed -n 's/.*EngineSize = \([0-9]*\);.*/\1/p' "$release")
archive=$(sed -n 's|.*ArchiveUrl = ".*/\([^/"]*\)";.*|\1|p' "$release")
engine=$here/engine/bin/engine.exe
[ -f "$engine" ] || dotnet build "$here/engine" >&2
mkdir -p "$2"
if [ $# -ge 3 ]; then
    printf '%s\n' "$3" > "$2/game.pck"
fi
case $1 in
game)
    cp "$engine" "$2/engine.exe"
    truncate -s "$size" "$2/engine.exe" ;;
server)
    python3 -c 'import sys, zipfile
data = open(sys.argv[1], "rb").read()
with zipfile.ZipFile(sys.argv[3], "w", zipfile.ZIP_DEFLATED) as archive:
    archive.writestr("game/engine.exe", data + bytes(int(sys.argv[2]) - len(data)))' "$engine" "$size" "$2/$archive" ;;
*)
    echo "usage: $0 game|server DIR [TEXT]" >&2
    exit 2 ;;
esac
