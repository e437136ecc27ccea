# Stands in for a DualShield server install: points the registry values that DRAVAREL reads at
# this folder, writes this folder's certs\allinone.pfx path into tomcat\conf\server.xml and, when
# that file is missing, makes a self-signed one protected by the connector's keystorePass.
# Run from an elevated PowerShell: .\setup.ps1
$root = $PSScriptRoot
$key = 'HKLM:\SOFTWARE\WOW6432Node\Apache Software Foundation\Procrun 2.0\DualShield\Parameters'
New-Item -Path "$key\Java" -Force | Out-Null
New-Item -Path "$key\Start" -Force | Out-Null
Set-ItemProperty -Path "$key\Java" -Name Jvm -Value "$root\jre\bin\server\jvm.dll"
Set-ItemProperty -Path "$key\Start" -Name WorkingPath -Value "$root\tomcat"

$serverXml = "$root\tomcat\conf\server.xml"
$pfx = "$root\certs\allinone.pfx"
[xml]$doc = Get-Content $serverXml
$connector = $doc.Server.Service.Connector | Where-Object { $_.port -eq '8074' }
$connector.keystoreFile = $pfx
$doc.Save($serverXml)

if (-not (Test-Path $pfx)) {
    New-Item -ItemType Directory -Path "$root\certs" -Force | Out-Null
    $cert = New-SelfSignedCertificate -DnsName $env:COMPUTERNAME -CertStoreLocation Cert:\CurrentUser\My
    $password = ConvertTo-SecureString $connector.keystorePass -AsPlainText -Force
    Export-PfxCertificate -Cert $cert -FilePath $pfx -Password $password | Out-Null
    Remove-Item "Cert:\CurrentUser\My\$($cert.Thumbprint)"
}
