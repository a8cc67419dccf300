# Applies one window-size profile from .native-preview/profiles.json to the game folder beside this
# script and records it in .native-preview/selected.json. Legends5165Settings runs it after checking its hash.
param([Parameter(Mandatory = $true)][string]$Resolution)
$ErrorActionPreference = 'Stop'
trap { [Console]::Error.WriteLine($_.Exception.Message); exit 1 }
$native = Join-Path $PSScriptRoot '.native-preview'
$chosen = @((Get-Content -Raw (Join-Path $native 'profiles.json') | ConvertFrom-Json) | Where-Object { $_.name -ceq $Resolution })
if ($chosen.Count -ne 1) { throw "No single window size $Resolution in profiles.json." }
$source = Join-Path $native $Resolution
Get-ChildItem -Recurse -File -Force $source | ForEach-Object { Copy-Item -Force $_.FullName (Join-Path $PSScriptRoot $_.FullName.Substring($source.Length + 1)) }
$paths = @{ 'Conquer.exe' = 'Conquer.exe'; 'Legends5165ParityPreview.exe' = 'Legends5165ParityPreview.exe'; 'GUI.ini' = 'ini/GUI.ini'; 'info.ini' = 'ini/info.ini'; 'TitleBarBk1024.bmp' = 'data/main/TitleBarBk1024.bmp' }
$files = [ordered]@{}
foreach ($key in $chosen[0].files.PSObject.Properties.Name) {
    $hash = (Get-FileHash -Algorithm SHA256 (Join-Path $PSScriptRoot $paths[$key])).Hash
    if ($hash -cne $chosen[0].files.$key) { throw "$($paths[$key]) differs from the $Resolution profile." }
    $files[$key] = $hash
}
ConvertTo-Json @{ name = $Resolution; files = $files } | Set-Content -Encoding ASCII (Join-Path $native 'selected.json')
