# The launcher's engine: installs, repairs, updates, recovers and starts the TEST client. The
# launcher embeds it as Trusted-Updater.ps1 and as Install-Client.ps1; the build derives the
# Private Install-Client.ps1 by replacing the profile host below. Progress goes to the status
# file in <root>/.mossmere, each step and any failure to standard output (the update log).
param([string]$InstallRoot,[ValidateSet('DX','GL')][string]$Renderer='DX',[switch]$NoGui,[string]$StatusFile,[switch]$PrepareOnly,[switch]$Rollback)
$ErrorActionPreference='Stop';$ProgressPreference='SilentlyContinue'
[Net.ServicePointManager]::SecurityProtocol=[Net.ServicePointManager]::SecurityProtocol -bor 3072
$ProfileHost='qualevan.org'
$base=if($env:QUALEVAN_UPDATE_URL){$env:QUALEVAN_UPDATE_URL.TrimEnd('/')}else{'https://qualevan.org/test'}
$meta=Join-Path $InstallRoot '.mossmere';$releases=Join-Path $InstallRoot 'releases';$statePath=Join-Path $meta 'state.json'
$version='';$warning=''
# Written whole to a temporary name, then renamed over, so a reader never sees half a file.
function Save($path,$text){$temporary="$path.$PID.tmp";[IO.File]::WriteAllText($temporary,$text);Move-Item -LiteralPath $temporary -Destination $path -Force}
function Report($phase,$message,$percent=-1){Write-Host "$phase`: $message";Save (Join-Path $meta $StatusFile) (ConvertTo-Json @{phase=$phase;message=$message;warning=$warning;percent=$percent;version=$version})}
function Hash($path){(Get-FileHash -LiteralPath $path -Algorithm SHA256).Hash}
function Read($path){[IO.File]::ReadAllText($path)|ConvertFrom-Json}
# A signed manifest carries schema, version, host and files in its payload; its signature is the
# launcher's to check.
function Manifest($path){$m=Read $path;if($m.authentication){$m=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String($m.authentication.payload))|ConvertFrom-Json};$m}
# Every file that is missing or differs from its digest is downloaded to a temporary name, checked,
# then moved into place; the manifest, state.json and the support marker follow.
function Install($download,$m){
 $id=[string]$m.version;if($id -notmatch '^[0-9]{8}[.][0-9]+$'){throw "Invalid release version: $id"}
 $dir=Join-Path $releases $id;$null=New-Item -ItemType Directory -Force -Path $dir;$inside=[IO.Path]::GetFullPath($dir)+[IO.Path]::DirectorySeparatorChar
 $files=@($m.files.PSObject.Properties);$done=0
 foreach($file in $files){
  $target=[IO.Path]::GetFullPath((Join-Path $dir $file.Name));if(!$target.StartsWith($inside,[StringComparison]::OrdinalIgnoreCase)){throw "Inventory path leaves the release folder: $($file.Name)"}
  if(!(Test-Path -LiteralPath $target -PathType Leaf) -or (Hash $target) -ne $file.Value){
   Write-Host "Downloading $($file.Name)";$null=New-Item -ItemType Directory -Force -Path (Split-Path $target)
   Invoke-WebRequest -UseBasicParsing -Uri "$base/files/$($file.Value)" -OutFile "$target.download"
   if((Hash "$target.download") -ne $file.Value){Remove-Item -LiteralPath "$target.download";throw "Downloaded file does not match its digest: $($file.Name)"}
   Move-Item -LiteralPath "$target.download" -Destination $target -Force}
  $done++;Report 'downloading' "Downloading the game client: $done of $($files.Count) files" ([int](100*$done/$files.Count))}
 Move-Item -LiteralPath $download -Destination (Join-Path $dir 'CLIENT-MANIFEST.json') -Force
 $previous=if($state.current -and $state.current -ne $id){$state.current}else{$state.previous}
 Save $statePath (ConvertTo-Json @{schema=1;current=$id;previous=$previous})
 $null=New-Item -ItemType Directory -Force -Path (Join-Path $meta 'support');Save (Join-Path $meta 'support/full-client.txt') $id
 $id}
try{
 if(Get-Process otclient_dx,otclient_gl -ErrorAction SilentlyContinue|Where-Object{$_.Path -and $_.Path.StartsWith($releases+[IO.Path]::DirectorySeparatorChar,[StringComparison]::OrdinalIgnoreCase)}){throw 'The TEST client is already running. Close it before updating.'}
 # A state.json that can't be read is taken as none: Repair rewrites it.
 $state=if(Test-Path -LiteralPath $statePath){try{Read $statePath}catch{}}
 # Install and Repair run the bootstrap copy: it always checks every file, fails when the server
 # can't be reached, and takes the channel of the profile that the launcher chose for it.
 $bootstrap=(Split-Path -Leaf $PSCommandPath) -eq 'Install-Client.ps1'
 if($Rollback){
  if(!$state.previous){throw 'No previous release to recover.'}
  Save $statePath (ConvertTo-Json @{schema=1;current=$state.previous;previous=$state.current});$current=$state.previous
 }else{
  $current=$state.current;$channel=if($state -and !$bootstrap){(Read (Join-Path (Join-Path $releases $current) 'CLIENT-MANIFEST.json')).host}else{$ProfileHost}
  Report 'checking' "Checking the $channel channel for TEST updates..."
  $download=Join-Path $meta "manifest-$PID.download"
  # Install moves the downloaded manifest into the release; whatever else happens, it goes.
  try{
   try{Invoke-WebRequest -UseBasicParsing -Uri "$base/$channel/CLIENT-MANIFEST.json" -OutFile $download;$m=Manifest $download}
   catch{if($bootstrap -or !$state){throw};$warning="The update server could not be reached, so the installed version $current is used.";Write-Host "$warning ($($_.Exception.Message))"}
   if(!$warning -and ($bootstrap -or $m.version -ne $current)){$current=Install $download $m}
  }finally{if(Test-Path -LiteralPath $download){Remove-Item -LiteralPath $download}}
 }
 $version=$current
 if($PrepareOnly){Report 'ready' "Version $current is ready to play." 100;exit 0}
 $dir=Join-Path $releases $current
 Start-Process -FilePath (Join-Path $dir "otclient_$($Renderer.ToLowerInvariant()).exe") -WorkingDirectory $dir
 Report 'launched' "Starting TEST version $current..." 100
 exit $(if($warning){2}else{0})
}catch{Write-Host "Failed: $($_.Exception.Message)";Report 'error' $_.Exception.Message 0;exit 1}
