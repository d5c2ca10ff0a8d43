#!/bin/bash
# Starts the stand-ins for the hosts this machine lacks (stubs/: SQL Server, the portal, the Windows service manager,
# a DNS server), each only when it is not running yet, and exports the settings that point the program at them.
# Sourced by run.sh and test.sh; `stubs_down` stops what this shell started.
STUBS_ROOT=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
STATE=${QUAMERO_STUBS:-/var/tmp/quamero-stubs}
mkdir -p "$STATE"
export SQLSTUB_PORT=1433 SQLSTUB_USER=sa SQLSTUB_PASSWORD=Stub-Pass-1 SQLSTUB_DATA=$STATE/sqldata
export KSA_SQL_SERVER=127.0.0.1,$SQLSTUB_PORT KSA_SQL_USER=$SQLSTUB_USER KSA_SQL_PASSWORD=$SQLSTUB_PASSWORD
export PORTAL_HTTP=http://127.0.0.1:5080 PORTAL_URL=http://127.0.0.1:5080 PORTAL_CERT=/var/tmp/quamero-cert/portal.pfx PORTAL_UPDATES=$STATE/updates
export KSA_DNS_SERVER=127.0.0.1:5353 SC_STUB_DIR=$STATE/sc
export PATH=$STUBS_ROOT/stubs/bin:$PATH
STARTED=()

listening() { ss -ltn | grep -q "127.0.0.1:$1 "; }
start_stub() { # name port dir dll
    listening $2 && return 0
    [ -f "$3/bin/Debug/net10.0/$4" ] || dotnet build -v q --nologo "$3" >/dev/null
    (cd "$3"; setsid nohup dotnet "bin/Debug/net10.0/$4" >"$STATE/$1.log" 2>&1 & echo $! >"$STATE/$1.pid")
    STARTED+=("$STATE/$1.pid")
    for _ in $(seq 1 120); do listening $2 && return 0; sleep 0.5; done
    echo "the $1 stand-in did not start: see $STATE/$1.log" >&2; return 1
}

# Windows' machine.config declares the WinForms section that App.config sets DPI awareness in; Mono's does not.
MC=/etc/mono/4.5/machine.config
grep -q ApplicationConfigurationSection $MC || sed -i 's#<configSections>#&<section name="System.Windows.Forms.ApplicationConfigurationSection" type="System.Configuration.NameValueSectionHandler, System, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" allowExeDefinition="MachineToApplication" requirePermission="false" />#' $MC

mkdir -p "$PORTAL_UPDATES" "$SC_STUB_DIR"
bash "$STUBS_ROOT/stubs/portal/cert.sh" /var/tmp/quamero-cert >/dev/null
start_stub sqlserver $SQLSTUB_PORT "$STUBS_ROOT/stubs/sqlserver" SqlServerStub.dll
start_stub portal 5080 "$STUBS_ROOT/stubs/portal" PortalStub.dll
if ! ss -lun | grep -q "127.0.0.1:5353 "; then
    dnsmasq --port=5353 --listen-address=127.0.0.1 --bind-interfaces --no-resolv --no-hosts \
        --address=/portal.test/127.0.0.1 --pid-file="$STATE/dnsmasq.pid"
    STARTED+=("$STATE/dnsmasq.pid")
fi

stubs_down() {
    for svc in "$SC_STUB_DIR"/*.bin; do [ -e "$svc" ] && sc.exe delete "$(basename "$svc" .bin)" >/dev/null; done
    for pid in "${STARTED[@]}"; do kill "$(cat "$pid")" 2>/dev/null; rm -f "$pid"; done
}
