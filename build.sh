#!/usr/bin/env bash
# Restores and builds both programs, the stand-ins and the tests, then runs the tests under Mono and Xvfb.
#   ./build.sh          build and test
#   ./build.sh build    build only
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

for proj in BrilaTro/BrilaTro.csproj SelraRen/SelraRen.csproj stubs/*/*.csproj tests/BrilaTro.Tests/BrilaTro.Tests.csproj; do
  [ -f "$proj" ] || continue
  echo "== build $proj"
  dotnet build "$proj" -v q -nologo -clp:NoSummary
done
[ "${1:-test}" = "build" ] && exit 0

out=tests/BrilaTro.Tests/bin/Debug
echo "== test"
rm -f "$out/results.xml"
set +e
xvfb-run -a -s "-screen 0 1366x768x24" mono "$out/xunit.console.exe" "$out/BrilaTro.Tests.dll" -noshadow -noappdomain -parallel none -xml "$out/results.xml"
rc=$?
set -e
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().find('assembly')
    print("tests: %s passed, %s failed, %s skipped" % (a.get('passed'), int(a.get('failed')) + int(a.get('errors', '0')), a.get('skipped')))
except Exception as e:
    print("tests: no results (%s)" % e)
PY
exit $rc
