#!/bin/sh
# Installs, as root on Debian, what the programs need: Mono, Xvfb, xdotool, PowerShell and the Windows PowerShell stand-in.
set -e
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v xauth >/dev/null || ! command -v xdotool >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel xvfb xauth xdotool
fi
[ -x /opt/pwsh/pwsh ] || dotnet tool install --tool-path /opt/pwsh PowerShell --version 7.6.10
ln -sf /opt/pwsh/pwsh /usr/local/bin/pwsh
d=/usr/local/bin/WindowsPowerShell
mkdir -p "$d/v1.0"
install -m 755 "$here/powershell.exe" "$d/v1.0/powershell.exe"
ln -sf "$d/v1.0/powershell.exe" "$d\\v1.0\\powershell.exe"
