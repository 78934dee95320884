#!/usr/bin/env bash
# Runs the EzdService here as a freshly imaged PC would: against the MelviRio API and Automate
# stand-in (stubs/MelviRioApi on 127.0.0.1:5080) and the Windows stand-ins (stubs/), restarting
# it after each reboot it asks for, until the final shutdown. Everything lands in .work/.
# Usage: ./start.sh [instruction-set.json]   (default: stubs/MelviRioApi/sample-instructions.json)
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
instructions="$(realpath "${1:-$root/stubs/MelviRioApi/sample-instructions.json}")"
work="$root/.work"
port=5080
deployment_id="3f2b8c1e-6d4a-4f7b-9a2e-1c5d7e9f0b13"
bearer_token="sample-bearer-token"

[ -x "$root/.tools/pwsh" ] || dotnet tool install PowerShell --version 7.6.10 --tool-path "$root/.tools"
dotnet build "$root/TelsaVik.MelviRio.slnx" -nologo -v q
mkdir -p /usr/share/chocolatey
ln -sf "$root/stubs/bin/Choco.exe" /usr/share/chocolatey/Choco.exe

rm -rf "$work"
mkdir -p "$work"/{cache,logs,installlogs,api,choco-feed}
for view in Registry64 Registry32; do
  mkdir -p "$work/registry/$view/LocalMachine/SOFTWARE/Microsoft/Windows/CurrentVersion/Policies/System"
done
touch "$work/choco-feed/7zip"
printf '%s\n' "2026-12 Cumulative Update for Windows 11 (KB5070001)" "Security Intelligence Update (KB2267602)" > "$work/pending-updates.txt"

dotnet "$root/stubs/MelviRioApi/bin/Debug/net10.0/MelviRioApi.dll" --urls "http://127.0.0.1:$port" \
  --DeploymentId "$deployment_id" --BearerToken "$bearer_token" --Instructions "$instructions" --LocationId 42 \
  --DataPath "$work/api" --FilesPath "$root/stubs/MelviRioApi/files" --FileCredentials:SampleAgent.msi "installer:installer-secret" \
  --Automate:UserName automate-api --Automate:Password automate-secret > "$work/stand-in.log" 2>&1 &
standin=$!
trap 'kill $standin 2>/dev/null || true' EXIT
until curl -sf "http://127.0.0.1:$port/generate_204" > /dev/null; do sleep 0.5; done

export PATH="$root/stubs/bin:$PATH"
export EZD_WORK="$work" EZD_STUB_LOG="$work/windows.log" EZD_SHUTDOWN_ENDS_CALLER=1
export CHOCO_FEED="$work/choco-feed" WUA_PENDING_UPDATES="$work/pending-updates.txt" EZD_REGISTRY_ROOT="$work/registry"
export MelviRio__EzDeploy__Agent__Token="${EZD_TOKEN:-$(printf '{"BearerToken":"%s","DeploymentId":"%s"}' "$bearer_token" "$deployment_id" | base64 -w0)}"
export MelviRio__EzDeploy__Agent__CachePath="$work/cache" MelviRio__EzDeploy__Agent__LogsPath="$work/logs"
export MelviRio__EzDeploy__Agent__InstallLogsPath="$work/installlogs"
export MelviRio__EzDeploy__Agent__ConnectionCheckUri="http://127.0.0.1:$port/generate_204"
export MelviRio__Api__BaseUri="http://127.0.0.1:$port/" Serilog__WriteTo__1__Args__path="$work/logs/EzdService.log"

for boot in $(seq 1 20); do
  echo "== start $boot of the service"
  shutdowns=$(grep -c '^shutdown.exe' "$EZD_STUB_LOG" 2>/dev/null || true)
  dotnet "$root/src/TelsaVik.MelviRio.EzdService/bin/Debug/net10.0/TelsaVik.MelviRio.EzdService.dll" &
  service=$!
  # The service keeps running after an aborted deployment, as a Windows service would: end it here.
  while kill -0 $service 2>/dev/null; do
    if grep -qs '"CurrentStatus":"Aborted"' "$work/api/status.json"; then
      kill $service
    fi
    sleep 1
  done
  wait $service || true
  if [ "$(grep -c '^shutdown.exe' "$EZD_STUB_LOG" 2>/dev/null || true)" = "$shutdowns" ]; then
    echo "== the service ended without asking for a reboot"
    break
  elif grep '^shutdown.exe' "$EZD_STUB_LOG" | tail -n 1 | grep -q 'final reboot'; then
    echo "== final shutdown"
    break
  fi
  echo "== reboot"
done

echo "== status posted home ($(cat "$work/api/status-count" 2>/dev/null || echo 0) posts), in $work/api/status.json:"
jq . "$work/api/status.json" 2>/dev/null || echo "none"
