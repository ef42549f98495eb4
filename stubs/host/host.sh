#!/usr/bin/env bash
# Stand-in for the Windows host of the simulator's computer (the SOM). It sets up, in the folder $LLEAP_HOST
# (default /tmp/lleap-host), what Windows and the simulator's other programs hold, then runs the exe under
# mono with that host:
#  - the registry (Mono keeps it in files under $MONO_REGISTRY_PATH): Windows' ProductName and .NET release,
#    and under HKLM\Software\Zalrevel Medical\SimMan3G: RunningOnSOM (1 with LLEAP_PHYSICAL=1: a physical
#    simulator with a baseboard; else 0: a virtual one) and TotpSecret (the provisioned TOTP secret, base32:
#    $LLEAP_TOTP_SECRET, else a random one made once and kept in $LLEAP_HOST/totp_secret); the Windows Update
#    policy key (...\WindowsUpdate\AU, no AUOptions value: not configured);
#  - the common config with this machine's folders ($LLEAP_HOST/config, data, data/Logs);
#  - the service account's profile folder (ApplicationData, $LLEAP_HOST/appdata), which also holds the
#    account's certificate stores (Mono keeps them in .mono/certs there: a root added to Trust is trusted);
#  - the Windows programs that the service starts (stubs/host/bin first on PATH), and the window manager
#    (user32: the stand-in libuser32.so that the build puts beside the exe, on LD_LIBRARY_PATH for them);
#  - the C: drive: the exe runs in $LLEAP_HOST, where a Windows path that the code names (c:\X, a relative
#    name under Mono) is the file or folder of that name, e.g. "$LLEAP_HOST/c:\SimMan3GImageVer.json"; under
#    mono-service too (its -d: is $LLEAP_HOST, and MONO_PATH names the exe's folder for its assemblies).
# Usage: stubs/host/host.sh [arguments of LLEAPSimulatorUpdateService.exe], e.g. -cl to run the service in a
# console; stubs/host/host.sh --service runs it as a service under mono-service, which plays the Service Control
# Manager (its process id is in $LLEAP_HOST/service.lock; SIGTERM stops the service).
# stubs/host/host.sh --prove-presence plays the simulator's part in physical verification: someone at the
# simulator has just proven to be there (the time, written to C:\LMSettings\PhysicalVerification.txt; see
# PhysicalAccessManager.CheckPhysicalVerification).
set -eu
here="$(cd "$(dirname "$0")" && pwd)"
repo="$(cd "$here/../.." && pwd)"
export LLEAP_HOST="${LLEAP_HOST:-/tmp/lleap-host}"
export MONO_REGISTRY_PATH="$LLEAP_HOST/registry"
export XDG_CONFIG_HOME="$LLEAP_HOST/appdata"
export PATH="$here/bin:$PATH"
exe="${LLEAP_EXE:-$repo/bin/Debug/net48/LLEAPSimulatorUpdateService.exe}"
exedir="$(cd "$(dirname "$exe")" && pwd)"
export LD_LIBRARY_PATH="$exedir${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
mkdir -p "$LLEAP_HOST/config" "$LLEAP_HOST/data/Logs" "$MONO_REGISTRY_PATH" "$XDG_CONFIG_HOME"

if [ "${1:-}" = "--prove-presence" ]; then
    mkdir -p "$LLEAP_HOST/C:\\LMSettings"
    date -u +%Y-%m-%dT%H:%M:%S.%3NZ > "$LLEAP_HOST/C:\\LMSettings/PhysicalVerification.txt"
    exit 0
fi

secret="${LLEAP_TOTP_SECRET:-}"
if [ -z "$secret" ]; then
    [ -s "$LLEAP_HOST/totp_secret" ] || head -c 20 /dev/urandom | base32 | tr -d '=\n' > "$LLEAP_HOST/totp_secret"
    secret="$(cat "$LLEAP_HOST/totp_secret")"
fi
onsom=0
[ "${LLEAP_PHYSICAL:-0}" = 1 ] && onsom=1

if [ ! -f "$LLEAP_HOST/registry.done" ] || [ "$(cat "$LLEAP_HOST/registry.done")" != "$onsom $secret" ]; then
    csharp -e "
        var lm = Microsoft.Win32.Registry.LocalMachine;
        lm.CreateSubKey(@\"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\").SetValue(\"ProductName\", \"Windows 10 IoT Enterprise\");
        lm.CreateSubKey(@\"SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full\").SetValue(\"Release\", 528040);
        lm.CreateSubKey(@\"SOFTWARE\\Policies\\Microsoft\\Windows\\WindowsUpdate\\AU\").Flush();
        var sim = lm.CreateSubKey(@\"Software\\Zalrevel Medical\\SimMan3G\");
        sim.SetValue(\"RunningOnSOM\", \"$onsom\");
        sim.SetValue(\"TotpSecret\", \"$secret\");
        sim.Flush();"
    echo "$onsom $secret" > "$LLEAP_HOST/registry.done"
fi

config="/usr/share/Zalrevel Medical/Common/config.json"
mkdir -p "$(dirname "$config")"
cat > "$config" <<JSON
{
  "BaseFolders": {
    "ConfigFolder": "$LLEAP_HOST/config",
    "DataFolder": "$LLEAP_HOST/data",
    "LogFolder": "$LLEAP_HOST/data/Logs"
  }
}
JSON

cd "$LLEAP_HOST"
mkdir -p "c:\\"
if [ "${1:-}" = "--service" ]; then
    shift
    MONO_PATH="$exedir" exec mono-service --no-daemon -l:"$LLEAP_HOST/service.lock" -d:"$LLEAP_HOST" "$exe" "$@"
fi
exec mono "$exe" "$@"
