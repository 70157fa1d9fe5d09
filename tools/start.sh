#!/usr/bin/env bash
# Installs what is missing, builds and starts the program.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
"$here/tools/setup.sh"
dotnet build "$here/src/DaisyFarm.csproj" -nologo -v q
. "$here/tools/env.sh"
exec "$mono32/usr/bin/mono-sgen" "$here/src/bin/Debug/net48/DaisyFarm.exe" "$@"
