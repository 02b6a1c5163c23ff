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
python3 - "$out/results.xml" <<'PY'
import sys, xml.etree.ElementTree as ET
try:
    a = ET.parse(sys.argv[1]).getroot().find('assembly')
    failed = int(a.get('failed')) + int(a.get('errors', '0'))
    print("tests: %s passed, %s failed, %s skipped" % (a.get('passed'), failed, a.get('skipped')))
    sys.exit(0 if failed == 0 and int(a.get('total')) > 0 else 1)
except Exception as e:
    print("tests: no results (%s)" % e)
    sys.exit(1)
PY
ok=$?
set -e
# Mono sometimes aborts (SIGABRT, 134) while shutting the runtime down, after the runner has finished and written
# the results; the results then decide.
if [ $rc -eq 134 ] && [ $ok -eq 0 ]; then
  echo "note: mono aborted at shutdown after all tests had passed"
  rc=0
fi
exit $rc
