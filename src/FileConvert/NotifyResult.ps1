# Shows a conversion's result as a Windows toast. Clicking it opens fileconvert-result://open/<Token>,
# which FileConvert.exe --register hands to FileConvert.exe --open-result.
param([Parameter(Mandatory = $true)][ValidatePattern('^[0-9a-f]{32}$')][string]$Token)
$ErrorActionPreference = 'Stop'
$state = [IO.Path]::Combine([Environment]::GetFolderPath('LocalApplicationData'), 'File Convert', 'notifications')
$summary = Join-Path $state "$Token.summary"
if (Test-Path -LiteralPath $summary) { $text = [IO.File]::ReadAllText($summary, [Text.Encoding]::UTF8) }
else { $text = [IO.Path]::GetFileName([IO.File]::ReadAllText((Join-Path $state "$Token.path"), [Text.Encoding]::UTF8)) }
$xml = "<toast activationType=`"protocol`" launch=`"fileconvert-result://open/$Token`"><visual><binding template=`"ToastGeneric`">" +
    "<text>File Convert: แปลงสำเร็จ</text><text>$([Security.SecurityElement]::Escape($text))</text></binding></visual></toast>"
# The Windows Runtime types are loaded by name unless the host already has them.
if (-not ('Windows.UI.Notifications.ToastNotificationManager' -as [type])) {
    $null = [Windows.UI.Notifications.ToastNotificationManager, Windows.UI.Notifications, ContentType = WindowsRuntime]
    $null = [Windows.Data.Xml.Dom.XmlDocument, Windows.Data.Xml.Dom.XmlDocument, ContentType = WindowsRuntime]
}
$document = New-Object Windows.Data.Xml.Dom.XmlDocument
$document.LoadXml($xml)
$toast = New-Object Windows.UI.Notifications.ToastNotification $document
[Windows.UI.Notifications.ToastNotificationManager]::CreateToastNotifier('{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}\WindowsPowerShell\v1.0\powershell.exe').Show($toast)
