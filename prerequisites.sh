#!/usr/bin/env bash
# Prepares this Debian machine (as root) to build, run and test File Convert and its setup.
set -euo pipefail
apt-get update -qq
DEBIAN_FRONTEND=noninteractive apt-get install -y -qq gcc openssl mono-devel libgdiplus xvfb xauth ffmpeg poppler-utils fonts-thai-tlwg ca-certificates-mono >/dev/null
# PowerShell 7, which the Windows PowerShell stand-in (stubs/WindowsPowerShell/v1.0/powershell.exe) runs.
[ -x /opt/powershell/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path /opt/powershell
ln -sf /opt/powershell/pwsh /usr/local/bin/pwsh
# A .exe starts under Mono, as on Windows, so that Install.ps1 can run FileConvert.exe.
mountpoint -q /proc/sys/fs/binfmt_misc || mount -t binfmt_misc binfmt_misc /proc/sys/fs/binfmt_misc
[ -e /proc/sys/fs/binfmt_misc/CLR ] || echo ':CLR:M::MZ::/usr/bin/mono:' > /proc/sys/fs/binfmt_misc/register
# The update and report service's name points at this machine, where stubs/service.py answers with a
# certificate made here for that name, which every user's Mono trusts: update-ca-certificates adds it to
# the system's certificates and, through ca-certificates-mono, to Mono's machine store.
grep -q ' download.calmedex.example$' /etc/hosts || echo '127.0.0.1 download.calmedex.example' >> /etc/hosts
if [ ! -e /etc/fileconvert-service/cert.pem ]; then
    mkdir -p /etc/fileconvert-service
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=download.calmedex.example \
        -addext subjectAltName=DNS:download.calmedex.example \
        -keyout /etc/fileconvert-service/key.pem -out /etc/fileconvert-service/cert.pem 2>/dev/null
fi
cp /etc/fileconvert-service/cert.pem /usr/local/share/ca-certificates/fileconvert-service.crt
update-ca-certificates >/dev/null
