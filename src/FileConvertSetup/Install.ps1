# Installs File Convert for the current user: copies the extracted package (this folder, less this
# script and payload.sha256) into LocalAppData\File Convert, then registers the Explorer menu and the
# result links with FileConvert.exe --register, and ends with its exit code.
$ErrorActionPreference = 'Stop'
$target = Join-Path ([Environment]::GetFolderPath('LocalApplicationData')) 'File Convert'
New-Item -ItemType Directory -Force -Path $target | Out-Null
Get-ChildItem -LiteralPath $PSScriptRoot -Force | Where-Object { $_.Name -ne 'Install.ps1' -and $_.Name -ne 'payload.sha256' } |
    Copy-Item -Destination $target -Recurse -Force
# Windows runs any .exe; on Linux (PowerShell 7) the extracted programs need their execute bit back.
if ($IsLinux) { Get-ChildItem -LiteralPath $target -Recurse -Filter *.exe | ForEach-Object { chmod +x $_.FullName } }
$register = Start-Process -FilePath (Join-Path $target 'FileConvert.exe') -ArgumentList '--register' -Wait -PassThru
exit $register.ExitCode
