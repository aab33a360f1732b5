#!/usr/bin/env bash
# Builds the agent and the stand-ins, starts the portal stand-in on a free port with a fresh copy
# of the sample data in run/, prepares the agent's folder run/agent and runs the agent there.
# Usage: ./run.sh [transmit mode]   (1 upload, 2 reports, 3 both, 4 .zip reports, 5 remittances, 6 upload and remittances)
set -u
cd "$(dirname "$0")"
here=$(pwd)
for project in src/MedicaidNj stubs/MonoWebKit stubs/NjmmisPortal; do
  dotnet build "$project" -nologo -v q || exit 1
done

rm -rf run && mkdir -p run
cp -r stubs/sample/portal run/portal
cp -r stubs/sample/agent run/agent
port=$(shuf -i 20000-60000 -n 1)
while (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do port=$(shuf -i 20000-60000 -n 1); done
# The agent reads its script file from a Windows path, which under Mono is a file of that name
# in the working folder.
sed -e "s|@PORT@|$port|g" -e "s|@AGENT@|$here/run/agent|g" stubs/sample/agent/MedicaidNjScript.ccs \
  > 'run/agent/c:\norrimex\ecs\MedicaidNj\MedicaidNjScript.ccs'
rm run/agent/MedicaidNjScript.ccs
if [ $# -gt 0 ]; then
  sed -i "s|<TransmitMode>.*</TransmitMode>|<TransmitMode>$1</TransmitMode>|" run/agent/WebEcsStartup.ccs
fi

mono stubs/NjmmisPortal/bin/Debug/net48/NjmmisPortal.exe "$port" run/portal > run/portal.log 2>&1 &
portal=$!
trap 'kill $portal 2>/dev/null' EXIT
for i in $(seq 50); do [ -s run/portal.log ] && break; sleep 0.2; done

display=()
[ -n "${DISPLAY:-}" ] || display=(xvfb-run -a)
(cd run/agent && MONO_BROWSER_ENGINE=webkit MONO_PATH="$here/stubs/MonoWebKit/bin/Debug/net48" \
  "${display[@]}" mono "$here/src/MedicaidNj/bin/Debug/net48/MedicaidNj.exe")

for file in run/agent/WebEcsActivity.txt run/agent/WebEcsError.txt run/agent/WebEcsStatus.txt run/portal.log; do
  [ -f "$file" ] && { echo "== $file"; cat "$file"; }
done
echo "== downloaded: $(ls run/agent/Download | tr '\n' ' ')"
echo "== uploaded: $(cd run/portal && find uploads -type f 2>/dev/null | tr '\n' ' ')"
