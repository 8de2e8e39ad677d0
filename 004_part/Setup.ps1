# nanoCAD MCP setup, run by the bootstrapper from the unpacked package (this script's folder).
#   -Mode Plan  lists what would be installed and where; changes nothing.
#   -Mode Gui   installs the package's files for the current user and writes bridge.txt, the
#               path of the installed bridge plug-in that the CAD host loads.
# Exit code 0 on success, 1 on any failure.
param(
    [Parameter(Mandatory = $true)][ValidateSet('Plan', 'Gui')][string]$Mode
)
$ErrorActionPreference = 'Stop'
try {
    $package = $PSScriptRoot
    $root = Join-Path ([Environment]::GetFolderPath('LocalApplicationData', 'DoNotVerify')) 'NanoCADMcp'
    $manifest = Get-Content -Raw -LiteralPath (Join-Path $package 'manifest.json') | ConvertFrom-Json
    $files = @($manifest.files | Where-Object { $_.path -ne 'Setup.ps1' })
    $bridge = @($files | Where-Object { $_.path -eq 'bridge/NanoCADBridge.dll' })
    $loadFile = Join-Path $root 'bridge.txt'
    $bridgePath = Join-Path (Join-Path $root 'bridge') 'NanoCADBridge.dll'
    if ($Mode -eq 'Plan') {
        Write-Output ("Plan: install " + $files.Count + " files into " + $root)
        foreach ($file in $files) { Write-Output ("  " + $file.path + " -> " + (Join-Path $root $file.path)) }
        if ($bridge.Count -gt 0) { Write-Output ("Plan: write " + $loadFile + " naming " + $bridgePath) }
        else { Write-Output "Plan: the package holds no bridge plug-in; no load file" }
        exit 0
    }
    foreach ($file in $files) {
        $target = Join-Path $root $file.path
        New-Item -ItemType Directory -Force -Path (Split-Path -Parent $target) | Out-Null
        Copy-Item -LiteralPath (Join-Path $package $file.path) -Destination $target -Force
    }
    Write-Output ("Installed " + $files.Count + " files into " + $root)
    if ($bridge.Count -gt 0) {
        [System.IO.File]::WriteAllText($loadFile, $bridgePath)
        Write-Output ("Wrote " + $loadFile + " naming " + $bridgePath)
    }
    else { Write-Output "The package holds no bridge plug-in; no load file written" }
    exit 0
}
catch {
    [Console]::Error.WriteLine("Setup failed: " + $_)
    exit 1
}
