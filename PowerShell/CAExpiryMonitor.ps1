# CAExpiryMonitor: reports the certificates of an AD CS certification authority that expire soon.
#   -Mode Once     one pass: query the CA, write the report and the log, purge old files, mail the findings
#   -Mode Service  a pass at each time that the settings' Run block sets, until stopped
param(
    [ValidateSet('Once', 'Service')]
    [string]$Mode = 'Once',
    [Parameter(Mandatory = $true)]
    [string]$Config
)

$ErrorActionPreference = 'Stop'
$script:LogFile = $null

function Write-Log([string]$Message) {
    $line = '{0:yyyy-MM-dd HH:mm:ss} {1}' -f (Get-Date), $Message
    Write-Host $line
    if ($script:LogFile) { Add-Content -Path $script:LogFile -Value $line -Encoding utf8 }
}

function Read-Settings {
    $settings = Get-Content -Path $Config -Raw -Encoding utf8 | ConvertFrom-Json
    foreach ($dir in $settings.Output.LogsDir, $settings.Output.ReportsDir) {
        New-Item -ItemType Directory -Path $dir -Force | Out-Null
    }
    $script:LogFile = Join-Path $settings.Output.LogsDir 'CAExpiryMonitor.log'
    $settings
}

function Import-PSPKI {
    $local = Join-Path $PSScriptRoot '..' 'tools' 'PSPKI'
    try {
        if (Test-Path $local) { Import-Module $local } else { Import-Module PSPKI }
        return $true
    }
    catch {
        Write-Log "PSPKI not available ($($_.Exception.Message)); using certutil."
        return $false
    }
}

function ConvertTo-Finding($Row, [string]$Requester, [datetime]$NotAfter, [bool]$Revoked, [datetime]$Now) {
    [pscustomobject]@{
        RequestID    = $Row.RequestID
        CommonName   = $Row.CommonName
        Requester    = $Requester
        Template     = $Row.CertificateTemplate
        SerialNumber = $Row.SerialNumber
        NotAfter     = $NotAfter.ToString('yyyy-MM-dd HH:mm:ss')
        DaysLeft     = [int][math]::Floor(($NotAfter - $Now).TotalDays)
        Revoked      = $Revoked
    }
}

function Get-FindingsPSPKI($Settings, [datetime]$Now, [datetime]$Until) {
    $ca = Connect-CertificationAuthority -ComputerName $Settings.CAName.Split('\')[0]
    $filter = "NotAfter -ge $($Now.ToString('s'))", "NotAfter -le $($Until.ToString('s'))"
    $max = [int]$Settings.Query.MaxRows
    $issued = @(Get-IssuedRequest -CertificationAuthority $ca -Filter $filter -PageSize $max)
    foreach ($row in $issued) { ConvertTo-Finding $row $row.'Request.RequesterName' $row.NotAfter $false $Now }
    if ($Settings.Query.IncludeRevoked -and $max - $issued.Count -gt 0) {
        foreach ($row in Get-RevokedRequest -CertificationAuthority $ca -Filter $filter -PageSize ($max - $issued.Count)) {
            ConvertTo-Finding $row $row.'Request.RequesterName' $row.NotAfter $true $Now
        }
    }
}

function Get-FindingsCertutil($Settings, [datetime]$Now, [datetime]$Until) {
    # Columns are read by position and dates in the system's culture: certutil writes both in its language.
    $columns = 'RequestID', 'RequesterName', 'CommonName', 'CertificateTemplate', 'SerialNumber', 'NotAfter'
    $max = [int]$Settings.Query.MaxRows
    $dispositions = if ($Settings.Query.IncludeRevoked) { 20, 21 } else { 20 }
    foreach ($disposition in $dispositions) {
        $restrict = 'NotAfter>={0},NotAfter<={1},Disposition={2}' -f $Now.ToString('g'), $Until.ToString('g'), $disposition
        $out = certutil -config $Settings.CAName -view -restrict $restrict -out ($columns -join ',') csv
        if ($LASTEXITCODE -ne 0) { throw "certutil failed (exit code $LASTEXITCODE): $out" }
        $rows = @($out | ConvertFrom-Csv -Header $columns | Select-Object -Skip 1 -First $max)
        $max -= $rows.Count
        foreach ($row in $rows) { ConvertTo-Finding $row $row.RequesterName ([datetime]::Parse($row.NotAfter)) ($disposition -eq 21) $Now }
        if ($max -le 0) { break }
    }
}

function Send-Findings($Settings, $Findings, [string]$Report) {
    $mail = $Settings.Mail
    $subject = "CAExpiryMonitor: $(@($Findings).Count) certificate(s) of $($Settings.CAName) expire within $($Settings.Days) days"
    $lines = foreach ($f in $Findings) {
        '{0}  {1}  {2} ({3} days)  request {4}, serial {5}, template {6}{7}' -f $f.NotAfter, $f.CommonName, $f.Requester,
            $f.DaysLeft, $f.RequestID, $f.SerialNumber, $f.Template, $(if ($f.Revoked) { '  [revoked]' })
    }
    $body = if ($lines) { $lines -join "`r`n" } else { 'No certificate expires in this window.' }
    $params = @{
        From        = $mail.From
        To          = @($mail.To)
        Subject     = $subject
        Body        = $body
        SmtpServer  = $mail.SmtpServer
        Port        = [int]$mail.SmtpPort
        UseSsl      = [bool]$mail.UseSsl
        Attachments = $Report
        Encoding    = 'utf8'
    }
    if ($mail.UseCredentialFile) {
        $params.Credential = Import-Clixml -Path $mail.CredentialFile
    }
    elseif ($mail.User) {
        $params.Credential = New-Object System.Management.Automation.PSCredential($mail.User, (ConvertTo-SecureString $mail.Pass -AsPlainText -Force))
    }
    Send-MailMessage @params -WarningAction SilentlyContinue
}

function Invoke-Pass($Settings) {
    $now = Get-Date
    $until = $now.AddDays([int]$Settings.Days)
    Write-Log "Pass started: certificates of $($Settings.CAName) expiring before $($until.ToString('yyyy-MM-dd HH:mm'))."

    $findings = if ($Settings.Query.PreferPSPKI -and (Import-PSPKI)) {
        Write-Log 'Querying the CA through PSPKI.'
        Get-FindingsPSPKI $Settings $now $until
    }
    else {
        Write-Log 'Querying the CA through certutil.'
        Get-FindingsCertutil $Settings $now $until
    }
    $findings = @($findings | Sort-Object NotAfter)
    Write-Log "$($findings.Count) certificate(s) found."

    $report = Join-Path $Settings.Output.ReportsDir ('CAExpiryReport_{0:yyyyMMdd_HHmmss}.csv' -f $now)
    $findings | Export-Csv -Path $report -NoTypeInformation -Encoding utf8
    Write-Log "Report written: $report"

    $limit = $now.AddDays(-[int]$Settings.Output.KeepDays)
    foreach ($old in Get-ChildItem -Path $Settings.Output.ReportsDir, $Settings.Output.LogsDir -File | Where-Object LastWriteTime -lt $limit) {
        Remove-Item -Path $old.FullName
        Write-Log "Purged: $($old.FullName)"
    }

    if ($findings.Count -eq 0 -and $Settings.Mail.SendOnlyIfFindings) {
        Write-Log 'No findings: no mail sent.'
    }
    else {
        Send-Findings $Settings $findings $report
        Write-Log "Mail sent to $(@($Settings.Mail.To) -join ', ')."
    }
    Write-Log 'Pass finished.'
}

function Get-NextRun($Run, [datetime]$Now, [datetime]$Started) {
    switch ($Run.Mode) {
        'Interval' {
            $hours = [double]$Run.IntervalHours
            return $Started.AddHours(([math]::Floor(($Now - $Started).TotalHours / $hours) + 1) * $hours)
        }
        'Weekly' {
            $day = [int][System.DayOfWeek]$Run.Weekly.DayOfWeek
            $next = $Now.Date.AddDays(($day - [int]$Now.DayOfWeek + 7) % 7) + [timespan]$Run.Weekly.Time
            if ($next -le $Now) { $next = $next.AddDays(7) }
            return $next
        }
        'Monthly' {
            # Day is a number or its text; a month shorter than Day runs on its last day.
            $day = [int]"$($Run.Monthly.Day)"
            $first = $Now.Date.AddDays(1 - $Now.Day)
            foreach ($month in $first, $first.AddMonths(1)) {
                $next = $month.AddDays([math]::Min($day, [datetime]::DaysInMonth($month.Year, $month.Month)) - 1) + [timespan]$Run.Monthly.Time
                if ($next -gt $Now) { return $next }
            }
        }
        default {
            $next = $Now.Date + [timespan]$Run.DailyTime
            if ($next -le $Now) { $next = $next.AddDays(1) }
            return $next
        }
    }
}

try {
    $settings = Read-Settings
}
catch {
    [Console]::Error.WriteLine("Cannot read the settings '$Config': $($_.Exception.Message)")
    exit 2
}

if ($Mode -eq 'Once') {
    try {
        Invoke-Pass $settings
        exit 0
    }
    catch {
        Write-Log "ERROR: $($_.Exception.Message)"
        exit 1
    }
}

$started = Get-Date
Write-Log "Service started (Run.Mode $($settings.Run.Mode))."
while ($true) {
    $next = Get-NextRun $settings.Run (Get-Date) $started
    Write-Log "Next run at $($next.ToString('yyyy-MM-dd HH:mm:ss'))."
    $wait = $next - (Get-Date)
    if ($wait.TotalSeconds -gt 0) { Start-Sleep -Seconds ([int][math]::Ceiling($wait.TotalSeconds)) }
    try {
        Invoke-Pass $settings
    }
    catch {
        Write-Log "ERROR: $($_.Exception.Message)"
    }
}
