#!/usr/bin/env bash
# Builds the solution and runs the tests with xunit under Mono and Xvfb.
# The last line is "N passed, N failed".
set -uo pipefail
cd "$(dirname "$0")/.."
# The updater's feed host (in Workspace.getUpdater) is served by the VPN Box stand-in here.
grep -q "www.updates.example" /etc/hosts || echo "127.0.0.1 www.updates.example" >> /etc/hosts
# The stand-in's certificates are signed by its local authority, which Mono is told to trust.
cert-sync --quiet --user "$(python3 stubs/vpnbox/vpnbox.py --authority)" || exit 1
dotnet build VPNBox.sln -nologo -v q || exit 1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
mkdir -p tests/results
rm -f tests/results/results.xml
xvfb-run -a env MONO_IOMAP=all mono "$packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Debug/net48/Tests.dll -noshadow -xml tests/results/results.xml
code=$?
python3 - <<'PY' || code=1
import xml.etree.ElementTree as E
a = E.parse("tests/results/results.xml").getroot().find("assembly")
print("%s passed, %d failed" % (a.get("passed"), int(a.get("failed")) + int(a.get("errors"))))
PY
exit $code
