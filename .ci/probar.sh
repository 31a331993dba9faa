#!/usr/bin/env bash
# Builds the program, its stand-ins and the tests, then runs the tests under Mono with the stand-ins.
set -e
cd "$(dirname "$0")/.."
dotnet build tests/Multienvios.Tests.csproj -nologo -v q
source stubs/entorno.sh
rm -rf tests/salidas && mkdir -p tests/salidas
set +e
mono "${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
  tests/bin/Multienvios.Tests.dll -noshadow -parallel none -xml tests/salidas/resultado.xml
codigo=$?
python3 - <<'PY'
import xml.etree.ElementTree as E
a = E.parse("tests/salidas/resultado.xml").getroot().find("assembly")
print(f"{a.get('passed')} passed, {a.get('failed')} failed, {a.get('skipped')} skipped")
PY
exit $codigo
