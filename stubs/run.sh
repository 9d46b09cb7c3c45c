#!/usr/bin/env bash
# Runs a command beside the two stand-ins: starts the Active Directory stand-in (slapd) and the
# access platform stand-in on loopback, writes a settings file that points the service at them
# and names it in ADPOD_SETTINGS (unless that is set already), runs the command, then stops both.
# Usage: stubs/run.sh COMMAND [ARGS...]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
ldap_port=${LDAP_PORT:-3389}
platform_port=${PLATFORM_PORT:-5080}
work=$(mktemp -d)
stop() {
    kill "$(cat "$work/ad/slapd.pid" 2>/dev/null)" "$(cat "$work/platform.pid" 2>/dev/null)" 2>/dev/null || true
    rm -rf "$work"
}
trap stop EXIT

bash "$here/ActiveDirectory/start.sh" "$work/ad" "$ldap_port"
dotnet build -nologo -v q "$here/PlatformStandIn" -o "$work/platform" >/dev/null
dotnet "$work/platform/PlatformStandIn.dll" --urls "http://127.0.0.1:$platform_port" --data "$here/PlatformStandIn/data.json" >"$work/platform.log" 2>&1 &
echo $! > "$work/platform.pid"
for _ in $(seq 100); do
    curl -s -o /dev/null "http://127.0.0.1:$platform_port/received" && break
    sleep 0.2
done

cat > "$work/LocalConfig.json" <<JSON
{
  "ADDomain": "127.0.0.1:$ldap_port",
  "ADUsername": "svc-adpod@corp.melravia.test",
  "ADPassword": "svc-secret",
  "PAUrl": "http://127.0.0.1:$platform_port",
  "PAUsername": "adpod",
  "PAPassword": "adpod-secret",
  "NextFullSync": "0001-01-01T00:00:00",
  "PollInterval": 0,
  "SynchInterval": 0,
  "UsePrincipalContext": false,
  "SearchSubGroupsForUsers": true
}
JSON
export ADPOD_SETTINGS=${ADPOD_SETTINGS:-$work/LocalConfig.json}
"$@"
