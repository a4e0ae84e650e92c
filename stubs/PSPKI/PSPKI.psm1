# Stand-in for the PSPKI module, which needs Windows and a real AD CS certification authority.
# Only the cmdlets that PowerShell/CAExpiryMonitor.ps1 calls. The CA's database is the CSV file
# named by $env:CAEXPIRY_CA_CSV, with the columns
#   RequestID,RequesterName,CommonName,CertificateTemplate,SerialNumber,NotAfter,Disposition
# (Disposition 20: issued, 21: revoked). A missing file is a CA that doesn't answer.

function Connect-CertificationAuthority([string]$ComputerName) {
    if (-not $env:CAEXPIRY_CA_CSV -or -not (Test-Path $env:CAEXPIRY_CA_CSV)) {
        throw "The certification authority on '$ComputerName' is not answering."
    }
    [pscustomobject]@{ ComputerName = $ComputerName; Database = $env:CAEXPIRY_CA_CSV }
}

function Get-DatabaseRow($CA, [int]$Disposition, [string[]]$Filter, [int]$PageSize) {
    $rows = Import-Csv -Path $CA.Database | Where-Object { [int]$_.Disposition -eq $Disposition }
    foreach ($f in $Filter) {
        # "Column -op value", as "NotAfter -ge 2026-12-13T08:00:00"
        $column, $op, $value = $f -split '\s+', 3
        $limit = [datetime]$value
        $rows = $rows | Where-Object {
            $date = [datetime]$_.$column
            switch ($op) { '-ge' { $date -ge $limit } '-le' { $date -le $limit } default { throw "Unsupported filter '$f'." } }
        }
    }
    $rows | Select-Object -First $PageSize | ForEach-Object {
        [pscustomobject]@{
            RequestID               = [int]$_.RequestID
            'Request.RequesterName' = $_.RequesterName
            CommonName              = $_.CommonName
            NotAfter                = [datetime]$_.NotAfter
            SerialNumber            = $_.SerialNumber
            CertificateTemplate     = $_.CertificateTemplate
        }
    }
}

function Get-IssuedRequest($CertificationAuthority, [string[]]$Filter, [int]$PageSize = [int]::MaxValue) {
    Get-DatabaseRow $CertificationAuthority 20 $Filter $PageSize
}

function Get-RevokedRequest($CertificationAuthority, [string[]]$Filter, [int]$PageSize = [int]::MaxValue) {
    Get-DatabaseRow $CertificationAuthority 21 $Filter $PageSize
}

Export-ModuleMember -Function Connect-CertificationAuthority, Get-IssuedRequest, Get-RevokedRequest
