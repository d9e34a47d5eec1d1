#!/bin/sh
# Builds the solution and runs every test: brings the stand-in network up, runs the tests inside
# the namespace asimp-pc under a private Xvfb, and takes the network down again.
cd "$(dirname "$0")/.." || exit 1
dotnet build StationFinder.slnx -v q -nologo || exit 1
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
runner="$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
stubs/asimp-net.sh up || { stubs/asimp-net.sh down; exit 1; }
xvfb-run -a -s "-screen 0 1280x1024x24" ip netns exec asimp-pc env LANG=en_US.UTF-8 MONO_IOMAP=all \
    timeout 900 mono "$runner" tests/Zalrator.Tests/bin/Debug/net48/Zalrator.Tests.dll \
    tests/BroadcastFinderUI.Tests/bin/Debug/net48/BroadcastFinderUI.Tests.dll \
    -parallel none -noshadow -xml tests/results.xml
rc=$?
stubs/asimp-net.sh down
python3 -c "
import xml.etree.ElementTree as t
a = t.parse('tests/results.xml').getroot().findall('assembly')
print('%d passed, %d failed' % (sum(int(x.get('passed')) for x in a), sum(int(x.get('failed')) + int(x.get('errors')) for x in a)))" 2>/dev/null
exit $rc
