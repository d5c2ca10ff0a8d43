#!/bin/bash
# The start command: builds QuameRo.exe (and the user32 stand-in) when missing, starts the stand-ins (stubs/up.sh), points the config at them,
# and runs the program under mono with the given arguments (none: the main window).
set -e
ROOT=$(cd "$(dirname "$0")" && pwd)
EXE=$ROOT/src/bin/Debug/net48/QuameRo.exe
[ -f "$EXE" ] && [ -f "${EXE%/*}/libuser32.so" ] || dotnet build -v q --nologo "$ROOT/src" >/dev/null
source "$ROOT/stubs/up.sh"

# The portal and the SQL login live in the machine's config, as an administrator would set them (the password DPAPI-protected).
CONFIG=/usr/share/QuameRo/config.json
mkdir -p "$(dirname "$CONFIG")"
[ -f "$CONFIG" ] && grep -q '"SqlPasswordEnc": "' "$CONFIG" || ENC=$(csharp -r:System.Security -e 'print(Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(Environment.GetEnvironmentVariable("KSA_SQL_PASSWORD")), null, System.Security.Cryptography.DataProtectionScope.LocalMachine)))' 2>/dev/null | tail -1)
python3 - "$CONFIG" "$PORTAL_URL" "$KSA_SQL_SERVER" "$KSA_SQL_USER" "${ENC:-}" <<'PY'
import json, os, sys
path, site, server, user, enc = sys.argv[1:]
cfg = json.load(open(path)) if os.path.exists(path) else {}
cfg.update(SiteUrl=site, SqlServer=server, SqlServerSource="user", SqlUser=user, SqlCredentialServer=server)
if enc: cfg["SqlPasswordEnc"] = enc
json.dump(cfg, open(path, "w"), indent=2)
PY
# So the program finds its SQL Server in that config; the override, which bypasses discovery, stays the tests'.
unset KSA_SQL_SERVER KSA_SQL_USER KSA_SQL_PASSWORD

case "${1:-}" in --service|--cli|--setup|--selftest|--unpair|--install-update) ;; *)
    if [ -z "${DISPLAY:-}" ]; then
        for n in $(seq 50 99); do [ -e /tmp/.X11-unix/X$n ] || break; done
        Xvfb :$n -screen 0 1280x900x24 >/dev/null 2>&1 &
        export DISPLAY=:$n; sleep 1
        echo "the window is on the Xvfb display DISPLAY=:$n (import -display :$n -window root shot.png)"
    fi ;;
esac
exec mono "$EXE" "$@"
