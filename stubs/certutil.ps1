# Stand-in for Windows' certutil, which reads the database of a real AD CS certification authority.
# PowerShell runs it for `certutil` when stubs/ is on PATH. It answers only
#   certutil -config "host\CA name" -view -restrict "NotAfter>=<date>,NotAfter<=<date>,Disposition=<n>" -out "<columns>" csv
# reading the CA's database from the CSV file named by $env:CAEXPIRY_CA_CSV (see PSPKI/PSPKI.psm1).
# It writes the asked columns as CSV, a header line first, dates in the current culture; errors go to
# standard output with a non-zero exit code.

if ($args.Count -ne 8 -or $args[0] -ne '-config' -or $args[2] -ne '-view' -or $args[3] -ne '-restrict' -or $args[5] -ne '-out' -or $args[7] -ne 'csv') {
    "certutil stand-in: unsupported arguments: $args"
    exit 87
}
if (-not $env:CAEXPIRY_CA_CSV -or -not (Test-Path $env:CAEXPIRY_CA_CSV)) {
    "CertUtil: -view command FAILED: the CA '$($args[1])' is not answering."
    exit 1722
}

$rows = Import-Csv -Path $env:CAEXPIRY_CA_CSV
foreach ($condition in $args[4] -split ',') {
    if ($condition -notmatch '^(\w+)(>=|<=|=)(.+)$') {
        "CertUtil: bad restriction '$condition'"
        exit 87
    }
    $column, $op, $value = $Matches[1], $Matches[2], $Matches[3]
    $rows = $rows | Where-Object {
        if ($column -eq 'NotAfter') { $left = [datetime]$_.NotAfter; $right = [datetime]::Parse($value) }
        else { $left = [int]$_.$column; $right = [int]$value }
        switch ($op) { '>=' { $left -ge $right } '<=' { $left -le $right } '=' { $left -eq $right } }
    }
}

$columns = $args[6] -split ','
($columns | ForEach-Object { '"' + $_ + '"' }) -join ','
foreach ($row in $rows) {
    ($columns | ForEach-Object {
        $value = if ($_ -eq 'NotAfter') { ([datetime]$row.NotAfter).ToString('g') } else { $row.$_ }
        '"' + $value + '"'
    }) -join ','
}
exit 0
