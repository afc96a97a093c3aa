#!/usr/bin/env bash
# Prepares this Debian machine (as root) to build, run and test File Convert and its setup.
set -euo pipefail
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq gcc mono-devel libgdiplus xvfb xauth ffmpeg poppler-utils fonts-thai-tlwg >/dev/null
# PowerShell 7, which the Windows PowerShell stand-in (stubs/WindowsPowerShell/v1.0/powershell.exe) runs.
[ -x /opt/powershell/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path /opt/powershell
ln -sf /opt/powershell/pwsh /usr/local/bin/pwsh
# A .exe starts under Mono, as on Windows, so that Install.ps1 can run FileConvert.exe.
mountpoint -q /proc/sys/fs/binfmt_misc || mount -t binfmt_misc binfmt_misc /proc/sys/fs/binfmt_misc
[ -e /proc/sys/fs/binfmt_misc/CLR ] || echo ':CLR:M::MZ::/usr/bin/mono:' > /proc/sys/fs/binfmt_misc/register
