# Stand-ins for the Windows cmdlets that the setup scripts call: each service is a file in
# <temp path>/windows-stand-in/services/ named after it and holding its status; each printer is a file in
# <temp path>/windows-stand-in/printers/ named after it.
$services=Join-Path ([IO.Path]::GetTempPath()) 'windows-stand-in/services'
function Get-Service{[CmdletBinding()]param([string]$Name)
 $file=Join-Path $services $Name;if(!(Test-Path $file)){Write-Error "Cannot find any service with service name '$Name'.";return}
 [pscustomobject]@{Name=$Name;Status=(Get-Content $file)}}
function New-Service{[CmdletBinding()]param([string]$Name,[string]$BinaryPathName,[string]$StartupType)
 $file=Join-Path $services $Name;if(Test-Path $file){throw "Service '$Name' already exists."}
 New-Item -ItemType Directory -Force $services|Out-Null;Set-Content $file 'Stopped';Get-Service $Name}
function Start-Service{[CmdletBinding()]param([string]$Name)if(Get-Service $Name){Set-Content (Join-Path $services $Name) 'Running'}}
function Stop-Service{[CmdletBinding()]param([string]$Name)if(Get-Service $Name){Set-Content (Join-Path $services $Name) 'Stopped'}}
function Get-Printer{Get-ChildItem (Join-Path ([IO.Path]::GetTempPath()) 'windows-stand-in/printers') -File -ErrorAction SilentlyContinue|ForEach-Object{[pscustomobject]@{Name=$_.Name}}}
