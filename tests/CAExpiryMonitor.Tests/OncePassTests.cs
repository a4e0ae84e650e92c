/*
 * Runs single passes of the monitor script against a fresh MonitorRoot and checks the report, log
 * and mail each leaves behind. Each test edits Settings, calls RunOnce and reads the results. The
 * shared certificate set is placed around the default Days of 40.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CAExpiryMonitor.Tests
{
    /// <summary>
    /// Run Now: one pass of PowerShell/CAExpiryMonitor.ps1 -Mode Once.
    /// </summary>
    public class OncePassTests
    {
        private static void AddCertificates(MonitorRoot root)
        {
            // With Days 40, requests 10 (10 days) and 14 (30 days) fall inside, 11 (100 days)
            // falls outside, 12 (5 days) falls inside but is revoked, and 13 expired three days
            // ago. The extra hour covers the seconds before the pass runs, so the expected day
            // counts hold.
            var now = DateTime.Now;
            root.AddCertificate(10, "web01.corp.example", now.AddDays(10).AddHours(1));
            root.AddCertificate(11, "vpn.corp.example", now.AddDays(100));
            root.AddCertificate(12, "old.corp.example", now.AddDays(5).AddHours(1), revoked: true);
            // Request 13 appears in no expected report, so certificates that have already expired
            // are left out.
            root.AddCertificate(13, "gone.corp.example", now.AddDays(-3));
            root.AddCertificate(14, "mail.corp.example", now.AddDays(30).AddHours(1));
        }

        // PSPKI when preferred and present; certutil when not preferred, or when no PSPKI is to be had.
        [Theory]
        [InlineData(true, true, "PSPKI")]
        [InlineData(false, true, "certutil")]
        [InlineData(true, false, "certutil")]
        public void Pass_ReportsLogsAndMailsTheCertificatesExpiringWithinDays(bool preferPspki, bool havePspki, string way)
        {
            using var root = new MonitorRoot();
            AddCertificates(root);
            root.Settings["Query"]["PreferPSPKI"] = preferPspki;
            // Revoked certificates are included here so that request 12 shows up in the report.
            root.Settings["Query"]["IncludeRevoked"] = true;
            // Deleting the copied PSPKI folder leaves no module to load, which the third data row
            // expects to end in certutil.
            if (!havePspki)
                Directory.Delete(Path.Combine(root.Root, "tools", "PSPKI"), true);

            Assert.Equal(0, root.RunOnce());

            var rows = root.ReportRows();
            // The order 12, 10, 14 follows expiries 5, 10 and 30 days ahead, so the report lists
            // the soonest first.
            Assert.Equal(new[] { "12", "10", "14" }, rows.Select(r => r[0]));
            Assert.Equal(new[] { "12", "old.corp.example", "CORP\\user12", "WebServer", "6100000012" }, rows[0].Take(5));
            // The field at index 5 is not compared; the last two are the day count and the revoked
            // flag, 5 and True for request 12.
            Assert.Equal(new[] { "5", "True" }, rows[0].Skip(6));
            Assert.Equal(new[] { "10", "False" }, rows[1].Skip(6));

            Assert.Contains("Querying the CA through " + way, root.Log);
            Assert.Contains("3 certificate(s) found.", root.Log);
            Assert.Contains("Pass finished.", root.Log);

            string mail = Assert.Single(root.Mails());
            // The X-RcptTo line lists both addresses of Mail.To, so a single message reached both
            // recipients.
            Assert.Contains("X-RcptTo: pki-alerts@corp.example, ops@corp.example", mail);
            Assert.Contains("3 certificate(s) of ca01.corp.example\\Example", mail);
            // "=\n" is a quoted-printable soft line break; removing it rejoins wrapped body lines
            // so longer phrases can be matched.
            string body = mail.Replace("=\n", "");
            Assert.Contains("web01.corp.example", body);
            Assert.Contains("template WebServer  [revoked]", body);
            string report = Directory.GetFiles(root.Reports).Single();
            Assert.Contains("name=" + Path.GetFileName(report), mail);
            // The attachment is base64 spread over lines; removing newlines lets the whole encoded
            // file be found as one string.
            Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(report)), mail.Replace("\n", ""));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Query_KeepsRevokedOnlyWhenAskedAndReadsAtMostMaxRows(bool preferPspki)
        {
            using var root = new MonitorRoot();
            AddCertificates(root);
            root.Settings["Query"]["PreferPSPKI"] = preferPspki;
            Assert.Equal(0, root.RunOnce());
            // IncludeRevoked defaults to false, so request 12 is dropped and only 10 and 14
            // remain.
            Assert.Equal(new[] { "10", "14" }, root.ReportRows().Select(r => r[0]));

            // Cleared because ReportRows expects exactly one report in the folder.
            foreach (var f in Directory.GetFiles(root.Reports))
                File.Delete(f);
            root.Settings["Query"]["IncludeRevoked"] = true;
            root.Settings["Query"]["MaxRows"] = 1;
            Assert.Equal(0, root.RunOnce());
            // With MaxRows 1, only the first CA row, request 10, is read, even though revoked
            // request 12 is now allowed.
            Assert.Equal(new[] { "10" }, root.ReportRows().Select(r => r[0]));
        }

        [Fact]
        public void Pass_PurgesReportsAndLogsOlderThanKeepDays()
        {
            using var root = new MonitorRoot();
            root.Settings["Output"]["KeepDays"] = 30;
            Directory.CreateDirectory(root.Logs);
            Directory.CreateDirectory(root.Reports);
            string oldReport = Path.Combine(root.Reports, "CAExpiryReport_old.csv");
            string oldLog = Path.Combine(root.Logs, "service.out.log");
            string recentReport = Path.Combine(root.Reports, "CAExpiryReport_recent.csv");
            foreach (var f in new[] { oldReport, oldLog, recentReport })
                File.WriteAllText(f, "x");
            // 31 and 29 days sit on either side of the 30-day KeepDays, and the old files are in
            // both Reports and Logs.
            File.SetLastWriteTime(oldReport, DateTime.Now.AddDays(-31));
            File.SetLastWriteTime(oldLog, DateTime.Now.AddDays(-31));
            File.SetLastWriteTime(recentReport, DateTime.Now.AddDays(-29));

            Assert.Equal(0, root.RunOnce());

            Assert.False(File.Exists(oldReport));
            Assert.False(File.Exists(oldLog));
            Assert.True(File.Exists(recentReport));
            Assert.Contains("Purged: " + oldLog, root.Log);
        }

        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, 1)]
        public void Pass_WithoutFindings_MailsOnlyWhenSendOnlyIfFindingsIsOff(bool sendOnlyIfFindings, int mails)
        {
            using var root = new MonitorRoot();
            // The only certificate is 100 days out, beyond Days 40, so the pass finds nothing.
            root.AddCertificate(11, "vpn.corp.example", DateTime.Now.AddDays(100));
            root.Settings["Mail"]["SendOnlyIfFindings"] = sendOnlyIfFindings;

            Assert.Equal(0, root.RunOnce());

            Assert.Equal(mails, root.Mails().Length);
            // ReportRows still finds exactly one report, holding just its header.
            Assert.Empty(root.ReportRows());
        }

        // A CA that doesn't answer fails the pass, through either query path: logged, non-zero exit, no mail.
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Pass_FailsWhenTheCADoesNotAnswer(bool preferPspki)
        {
            using var root = new MonitorRoot();
            root.Settings["Query"]["PreferPSPKI"] = preferPspki;
            root.Settings["CAName"] = "ca02.corp.example\\Other CA";

            // No ca.csv is written, so neither PSPKI nor certutil gets an answer from the CA.
            root.CaAnswers = false;

            Assert.NotEqual(0, root.RunOnce());
            Assert.Contains("ERROR:", root.Log);
            Assert.Contains("not answering", root.Log);
            Assert.Empty(root.Mails());
        }
    }
}
