#!/usr/bin/env bash
# Starts CryoRadio Receiver on this machine with its stand-ins (see README.md):
#   stubs/start.sh                                  the receiver alone, in the notification area
#   stubs/start.sh stubs/game/ProjectZomboid64.exe  as Steam starts it, around the (stand-in) game
# It builds what is missing, does the host setup, starts the gateway stand-in (once; its port,
# credential and release folder are kept in $HOME/.cryoradio-stand-in), writes a
# receiver-config.json into the per-user folder when there is none, lays out the Steam stand-in
# when $HOME has no Steam yet, starts Xvfb and trayer when there is no DISPLAY, and runs the
# receiver under Mono with the audio stand-in. Settings: CRYORADIO_GATEWAY_PORT (8443),
# CRYORADIO_RELEASE_VERSION and CRYORADIO_RELEASE_REVISION (the release the gateway offers;
# 0.5.15 and 22 by default, the running version), CRYORADIO_GATEWAY_ARGS (e.g. --pcm).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
repo=$(dirname "$here")
bash "$here/prepare.sh"
state="$HOME/.cryoradio-stand-in"
port=${CRYORADIO_GATEWAY_PORT:-8443}
mkdir -p "$state/release"
[ -f "$state/credential" ] || head -c 32 /dev/urandom | base64 | tr '+/' '-_' | cut -c1-43 > "$state/credential"
credential=$(cat "$state/credential")

# The release the gateway offers, and the setup stand-in registered as the uninstaller.
cp "$here/setup/bin/Release/net48/CryoRadioSetup.exe" "$state/release/CryoRadioReceiverSetup.exe"
cp "$here/setup/bin/Release/net48/CryoRadioSetup.exe" "$state/unins000.exe"
printf '{"version":"%s","build_revision":%s,"installer":"CryoRadioReceiverSetup.exe","release_notes":"Stand-in release %s from the gateway stand-in."}\n' \
  "${CRYORADIO_RELEASE_VERSION:-0.5.15}" "${CRYORADIO_RELEASE_REVISION:-22}" "${CRYORADIO_RELEASE_VERSION:-0.5.15}" > "$state/release/release.json"
uninstall="$HOME/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/cryoradioreceiver_is1"
mkdir -p "$uninstall"
printf '<values>\n<value name="DisplayName"\ntype="string">CryoRadio Receiver</value>\n<value name="UninstallString"\ntype="string">"%s" /SILENT</value>\n</values>\n' \
  "$state/unins000.exe" > "$uninstall/values.xml"

if ! { [ -f "$state/gateway.pid" ] && kill -0 "$(cat "$state/gateway.pid")" 2>/dev/null; }; then
  # shellcheck disable=SC2086
  nohup dotnet "$here/gateway/bin/Release/net10.0/CryoRadioGateway.dll" --port "$port" \
    --pfx /usr/local/share/cryoradio-stand-in/server.pfx --credential "$credential" \
    --release "$state/release" ${CRYORADIO_GATEWAY_ARGS:-} > "$state/gateway.log" 2>&1 &
  echo $! > "$state/gateway.pid"
  sleep 3
fi

config="$HOME/.local/share/LanmeFen/CryoRadio/receiver-config.json"
if [ ! -f "$config" ]; then
  mkdir -p "$(dirname "$config")"
  cat > "$config" <<JSON
{"schema":1,"profile":"cryoradio-public-gateway-r1","registry_uri":"https://radio-gateway.example:$port/cryoradio/registry/$credential","stream_base_uri":"wss://radio-gateway.example:$port/cryoradio/stream/$credential","station_key":"cryoradio-public","frequency_khz":107400,"update_manifest_uri":"https://radio-gateway.example:$port/cryoradio/receiver/update-manifest-v1.json"}
JSON
fi
[ -d "$HOME/Steam" ] || bash "$here/steam/make-steam.sh"

if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:99
  if ! xdpyinfo > /dev/null 2>&1; then
    Xvfb :99 -screen 0 800x600x24 -nolisten tcp > /dev/null 2>&1 &
    sleep 1
    trayer --edge top --align right --widthtype pixel --width 200 --height 32 --SetDockType false > /dev/null 2>&1 &
    sleep 1
  fi
fi

export MONO_IOMAP=all
export LD_LIBRARY_PATH="$here/winmm${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export CRYORADIO_AUDIO_OUT="${CRYORADIO_AUDIO_OUT:-$state/audio-out.raw}"
export CRYORADIO_SETUP_LOG="${CRYORADIO_SETUP_LOG:-$state/setup.log}"
exec mono "$repo/src/bin/Release/net48/CryoRadioReceiver.exe" "$@"
