#!/bin/sh
# Stands in for the game client (the Roblox player, RobloxPlayerBeta.exe), a host program that is
# not rebuilt here. It installs a copy of /bin/sleep where the companion looks for the player,
#   $HOME/.local/share/Roblox/Versions/version-<id>/RobloxPlayerBeta.exe
# and starts it in the background, so the companion sees an installation and a running client
# (process name RobloxPlayerBeta). The copy is unsigned, so the companion refuses to launch it.
#
# Usage: stubs/client/install-client.sh [id] [seconds]
#   id       hex build id of the version folder (default: the first 16 hex digits of the
#            SHA-256 of /bin/sleep)
#   seconds  how long the stand-in runs (default 3600)
# Prints the installed path and the pid of the started stand-in. Stop it with: kill <pid>
set -e
id=${1:-$(sha256sum /bin/sleep | cut -c1-16)}
seconds=${2:-3600}
case "$id" in
  *[!0-9a-fA-F]*|"") echo "id must be hexadecimal: $id" >&2; exit 2 ;;
esac
folder="$HOME/.local/share/Roblox/Versions/version-$id"
mkdir -p "$folder"
cp /bin/sleep "$folder/RobloxPlayerBeta.exe"
chmod 755 "$folder/RobloxPlayerBeta.exe"
nohup "$folder/RobloxPlayerBeta.exe" "$seconds" >/dev/null 2>&1 &
echo "installed $folder/RobloxPlayerBeta.exe"
echo "pid $!"
