#!/usr/bin/env bash
# Installs what is missing, builds the program and its tests, runs every test under the 32-bit
# Mono and Xvfb.
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
"$here/tools/setup.sh"
dotnet build "$here/tests/DaisyFarm.Tests/DaisyFarm.Tests.csproj" -nologo -v q
. "$here/tools/env.sh"
trap '[ -n "${xvfb_pid:-}" ] && kill "$xvfb_pid"' EXIT
# The registry of Mono lives under HOME: the tests get one of their own.
export HOME=$(mktemp -d)
"$mono32/usr/bin/mono-sgen" "$here/.tools/xunit.runner.console.2.9.3/tools/net472/xunit.console.exe" \
  "$here/tests/DaisyFarm.Tests/bin/Debug/net48/DaisyFarm.Tests.dll" -noappdomain -noshadow \
  -xml "$HOME/results.xml" "$@" && status=0 || status=$?
# The closing line in the plain form that CI reads.
python3 - "$HOME/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
a = ET.parse(sys.argv[1]).getroot().find("assembly")
print(f"tests: {a.get('passed')} passed, {int(a.get('failed')) + int(a.get('errors', 0))} failed, {a.get('skipped')} skipped")
PY
exit $status
