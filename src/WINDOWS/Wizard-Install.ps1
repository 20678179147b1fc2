# Installs (-Mode Install) or updates (-Mode Update) the MART printer service of one vendor profile, such as
# -Profile MartLive_123. Reads the pairing token as one line of standard input; an empty line keeps a saved pairing.
# Prints PROGRESS|<percent>|<stage> before each stage, and ERROR|<message> with exit code 1 on a failure.
param([string]$Mode,[string]$Profile)
$ErrorActionPreference='Stop'
try{
 $name="LanmeVikMartLivePrint_$Profile"
 $data=[IO.Path]::Combine([Environment]::GetFolderPath('CommonApplicationData'),'LanmeVik','MartLivePrintService',$Profile)
 $app=[IO.Path]::Combine([Environment]::GetFolderPath('ProgramFiles'),'LanmeVik','MartLivePrintService',$Profile)
 $pairing=Join-Path $data 'pairing.json';$exe=Join-Path $app 'MartLivePrintService.exe'
 $token=[Console]::In.ReadLine();$service=Get-Service -Name $name -ErrorAction SilentlyContinue
 if($Mode -eq 'Update'){if(!$service){throw "Service $name is not installed."};'PROGRESS|10|Stopping service';Stop-Service -Name $name}
 elseif(!$token -and !(Test-Path $pairing)){throw 'No pairing token was given and no saved pairing was found.'}
 'PROGRESS|30|Copying service files';New-Item -ItemType Directory -Force -Path $data,$app|Out-Null
 Copy-Item -Path (Join-Path $PSScriptRoot 'MartLivePrintService.exe') -Destination $exe -Force
 if($token){'PROGRESS|50|Saving pairing';ConvertTo-Json @{profile=$Profile;token=$token}|Set-Content -Path $pairing}
 if(!$service){'PROGRESS|70|Registering service';New-Service -Name $name -BinaryPathName "`"$exe`"" -StartupType Automatic|Out-Null}
 'PROGRESS|90|Starting service';Start-Service -Name $name
}catch{"ERROR|$($_.Exception.Message)";exit 1}
