# Stand-in for the release's client package: lays out a stand-in game folder (this build's programs,
# the stub loader and updater, placeholder game files and seven window-size profiles), packs it into
# ClientData.zip beside CleanClientSetup.exe, and prints the hashes that the programs pin.
param([string]$Configuration = 'Debug')
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.IO.Compression, System.IO.Compression.ZipFile
$repo = Split-Path $PSScriptRoot
$client = Join-Path $PSScriptRoot 'bin/client'
function Built($folder, $name) { Join-Path $repo "$folder/bin/$Configuration/net48/$name.exe" }
function Hash($path) { (Get-FileHash -Algorithm SHA256 (Join-Path $client $path)).Hash }
function Put($path, $content) {
    $file = Join-Path $client $path
    New-Item -ItemType Directory -Force (Split-Path $file) | Out-Null
    if ($content -is [string]) { [IO.File]::WriteAllText($file, $content) } else { [IO.File]::WriteAllBytes($file, [byte[]]$content) }
}
if (Test-Path $client) { Remove-Item -Recurse -Force $client }
Put 'Legends5165Settings.exe' ([IO.File]::ReadAllBytes((Built Legends5165Settings Legends5165Settings)))
Put 'Legends5165Play.exe' ([IO.File]::ReadAllBytes((Built Legends5165Play Legends5165Play)))
Put 'Legends5165ParityPreview.exe' ([IO.File]::ReadAllBytes((Built stubs/Legends5165ParityPreview Legends5165ParityPreview)))
Put '.launcher/Legends5165Updater.exe' ([IO.File]::ReadAllBytes((Built stubs/Legends5165Updater Legends5165Updater)))
Put 'Select-5165Resolution.ps1' ([IO.File]::ReadAllBytes((Join-Path $repo 'Legends5165Settings/src/Select-5165Resolution.ps1')))
Put 'Conquer.exe' "Stand-in for the game client: a placeholder that nothing here runs.`n"
Put 'data/main/TitleBarBk1024.bmp' ([byte[]](66, 77, 58, 0, 0, 0, 0, 0, 0, 0, 54, 0, 0, 0, 40, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 24, 0) + [byte[]]::new(24) + [byte[]](255, 255, 255, 0))
Put '.native-preview-marker' ''
Put '.client-release.json' '{"clientVersion":5165,"channel":"PRD"}'
$profiles = foreach ($name in '1024x768', '1280x800', '1280x1024', '1366x768', '1600x900', '1680x1050', '1920x1080') {
    $width, $height = $name -split 'x'
    Put ".native-preview/$name/ini/GUI.ini" "[Window]`nWidth=$width`nHeight=$height`n"
    Put ".native-preview/$name/ini/info.ini" "[Display]`nResolution=$name`n"
    [ordered]@{ name = $name; width = [int]$width; height = [int]$height; files = [ordered]@{
        'Conquer.exe' = Hash 'Conquer.exe'; 'Legends5165ParityPreview.exe' = Hash 'Legends5165ParityPreview.exe'
        'GUI.ini' = Hash ".native-preview/$name/ini/GUI.ini"; 'info.ini' = Hash ".native-preview/$name/ini/info.ini"
        'TitleBarBk1024.bmp' = Hash 'data/main/TitleBarBk1024.bmp' } }
}
Put '.native-preview/profiles.json' (ConvertTo-Json -Depth 3 @($profiles))
Copy-Item -Recurse (Join-Path $client '.native-preview/1024x768/ini') $client
$paths = [string[]](Get-ChildItem -Recurse -File -Force $client | ForEach-Object { $_.FullName.Substring($client.Length + 1).Replace('\', '/') })
[Array]::Sort($paths, [StringComparer]::Ordinal)
$manifest = ConvertTo-Json -Compress @(foreach ($path in $paths) { [ordered]@{ path = $path; bytes = (Get-Item -Force (Join-Path $client $path)).Length; sha256 = Hash $path } })
$payload = Join-Path (Split-Path (Built CleanClientSetup CleanClientSetup)) 'ClientData.zip'
if (Test-Path $payload) { Remove-Item $payload }
$zip = [IO.Compression.ZipFile]::Open($payload, 'Create')
foreach ($path in @('client-manifest.json') + $paths) {
    $entry = $zip.CreateEntry($path, [IO.Compression.CompressionLevel]::NoCompression)
    $entry.LastWriteTime = [DateTimeOffset]::new(2026, 8, 1, 0, 0, 0, [TimeSpan]::Zero)
    $bytes = if ($path -eq 'client-manifest.json') { , [Text.Encoding]::UTF8.GetBytes($manifest) } else { , [IO.File]::ReadAllBytes((Join-Path $client $path)) }
    $stream = $entry.Open(); $stream.Write($bytes, 0, $bytes.Length); $stream.Dispose()
}
$zip.Dispose()
"PayloadHash (CleanClientSetup/src/Program.cs): $((Get-FileHash -Algorithm SHA256 $payload).Hash)"
"Updater hash (Legends5165Play/src/Legends5165Play.cs): $(Hash '.launcher/Legends5165Updater.exe')"
"SelectorHash (Legends5165Settings/src/Legends5165Settings.cs): $(Hash 'Select-5165Resolution.ps1')"
