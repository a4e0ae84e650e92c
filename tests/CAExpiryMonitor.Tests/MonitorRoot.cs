/*
 * Builds a throwaway copy of the monitor's install folder under the temp directory, with the
 * script and PSPKI module copied from the repository, a live aiosmtpd mailbox on a free loopback
 * port, and a settings object a test can edit before launching. Tests add rows with AddCertificate
 * and edit Settings, then call Start or RunOnce. Start is what writes the config file and ca.csv,
 * so edits made after it don't reach that run. Log, ReportRows and Mails read back what the pass
 * left behind, and Dispose stops the SMTP server and deletes the whole root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;

namespace CAExpiryMonitor.Tests
{
    /// <summary>
    /// A temporary root laid out as C:\ProgramData\CAExpiryMonitor is: PowerShell\CAExpiryMonitor.ps1,
    /// tools\PSPKI (the stand-in), config\CAExpiryMonitor.settings.json, Logs and Reports. The stand-in CA
    /// reads ca.csv, and a real SMTP server (aiosmtpd) stores what it receives in a maildir.
    /// </summary>
    public sealed class MonitorRoot : IDisposable
    {
        /// <summary>
        /// Resolved once per test process by walking up from the test binaries' folder; every
        /// instance copies its script and module from here.
        /// </summary>
        public static readonly string Repo = FindRepo();

        /// <summary>
        /// Each instance gets its own fresh directory with the prefix "caexpiry-", so tests don't
        /// share files.
        /// </summary>
        public readonly string Root = Directory.CreateTempSubdirectory("caexpiry-").FullName;
        public readonly string Logs;
        public readonly string Reports;
        public readonly string ConfigPath;
        public readonly string CaCsv;
        public readonly string MailDir;
        public readonly JsonObject Settings;
        /// <summary>
        /// When false, Start writes no ca.csv, which is how the tests make the CA not answer.
        /// </summary>
        public bool CaAnswers = true;

        /// <summary>
        /// The header row followed by one line per AddCertificate call; the whole list is written
        /// out as ca.csv on each Start.
        /// </summary>
        private readonly List<string> caRows = new List<string> { "RequestID,RequesterName,CommonName,CertificateTemplate,SerialNumber,NotAfter,Disposition" };
        private readonly Process smtp;

        public MonitorRoot()
        {
            Logs = Path.Combine(Root, "Logs");
            Reports = Path.Combine(Root, "Reports");
            ConfigPath = Path.Combine(Root, "config", "CAExpiryMonitor.settings.json");
            CaCsv = Path.Combine(Root, "ca.csv");
            MailDir = Path.Combine(Root, "mail");

            Directory.CreateDirectory(Path.Combine(Root, "PowerShell"));
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            Directory.CreateDirectory(Path.Combine(Root, "tools", "PSPKI"));
            File.Copy(Path.Combine(Repo, "PowerShell", "CAExpiryMonitor.ps1"), Path.Combine(Root, "PowerShell", "CAExpiryMonitor.ps1"));
            File.Copy(Path.Combine(Repo, "stubs", "PSPKI", "PSPKI.psm1"), Path.Combine(Root, "tools", "PSPKI", "PSPKI.psm1"));

            int port = FreePort();
            // The Mailbox handler stores each received message as a file under MailDir's new
            // subfolder, which Mails reads.
            smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m aiosmtpd -n -l 127.0.0.1:{port} -c aiosmtpd.handlers.Mailbox \"{MailDir}\"")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Blocks until the server accepts connections, so no pass is started against a port
            // that isn't listening yet.
            WaitForPort(port);

            // The settings as the window's Save writes them, with this root's folders and the local SMTP server.
            Settings = JsonNode.Parse($$"""
            {
              "CAName": "ca01.corp.example\\Example Issuing CA",
              "Days": 40,
              "Run": {
                "Mode": "DailyTime", "DailyTime": "07:00", "IntervalHours": 24,
                "Weekly": { "DayOfWeek": "Monday", "Time": "07:00" },
                "Monthly": { "Day": 1, "Time": "07:00" }
              },
              "Output": { "ReportsDir": "", "LogsDir": "", "KeepDays": 120 },
              "Mail": {
                "SmtpServer": "127.0.0.1", "SmtpPort": {{port}}, "UseSsl": false,
                "From": "pki-alerts@corp.example", "To": ["pki-alerts@corp.example", "ops@corp.example"],
                "SendOnlyIfFindings": false, "UseCredentialFile": false, "CredentialFile": "", "User": "", "Pass": ""
              },
              "Query": { "PreferPSPKI": true, "IncludeRevoked": false, "MaxRows": 100000 }
            }
            """).AsObject();
            // ReportsDir and LogsDir are blank in the template and are filled here with this
            // root's folders, which Log and ReportRows read from.
            Settings["Output"]["ReportsDir"] = Reports;
            Settings["Output"]["LogsDir"] = Logs;
        }

        public void AddCertificate(int requestId, string commonName, DateTime notAfter, bool revoked = false)
        {
            caRows.Add($"{requestId},CORP\\user{requestId},{commonName},WebServer,61{requestId:D8},{notAfter:yyyy-MM-dd HH:mm:ss},{(revoked ? 21 : 20)}");
        }

        /// <summary>
        /// Starts the monitor as Run Now and the service do, with stubs/ on PATH for certutil.
        /// </summary>
        public Process Start(string mode)
        {
            // The config file is rewritten from Settings on every start, so edits made between two
            // runs on one root take effect on the next.
            File.WriteAllText(ConfigPath, Settings.ToJsonString());
            // Skipped when CaAnswers is false, which leaves a root that hasn't run before with no
            // ca.csv at all.
            if (CaAnswers)
                File.WriteAllLines(CaCsv, caRows);
            string script = Path.Combine(Root, "PowerShell", "CAExpiryMonitor.ps1");
            // The script runs under pwsh through the dotnet host, with the repository as working
            // directory and both output streams redirected so callers can read them.
            var psi = new ProcessStartInfo("dotnet", $"pwsh -NoLogo -NoProfile -ExecutionPolicy Bypass -File \"{script}\" -Mode {mode} -Config \"{ConfigPath}\"")
            {
                WorkingDirectory = Repo,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // stubs comes first on PATH, so a certutil there is found before any other; the path
            // of ca.csv is passed in CAEXPIRY_CA_CSV.
            psi.Environment["PATH"] = Path.Combine(Repo, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
            psi.Environment["CAEXPIRY_CA_CSV"] = CaCsv;
            return Process.Start(psi);
        }

        public int RunOnce()
        {
            using var p = Start("Once");
            // Both streams are read before waiting, and the collected text becomes the exception
            // message if the pass doesn't exit within two minutes.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            if (!p.WaitForExit(120000))
                throw new TimeoutException(output);
            return p.ExitCode;
        }

        /// <summary>
        /// Read fresh on each access; this throws if the pass hasn't created the log file yet.
        /// </summary>
        public string Log => File.ReadAllText(Path.Combine(Logs, "CAExpiryMonitor.log"));

        /// <summary>
        /// The rows of the pass's report, without its header, each as its unquoted fields.
        /// </summary>
        public string[][] ReportRows()
        {
            // Single throws unless exactly one CSV is in Reports, so a test that runs twice on one
            // root must clear the folder in between.
            string report = Directory.GetFiles(Reports, "*.csv").Single();
            // Splits on every comma and strips quotes, e.g. "12","old.corp.example" becomes 12 and
            // old.corp.example; this relies on no field holding a comma.
            return File.ReadAllLines(report).Skip(1).Select(l => l.Split(',').Select(f => f.Trim('"')).ToArray()).ToArray();
        }

        public string[] Mails()
        {
            // Each file under MailDir's new folder is one received message in raw form, headers
            // included.
            return Directory.GetFiles(Path.Combine(MailDir, "new")).Select(File.ReadAllText).ToArray();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, and waiting for exit before deleting the
            // root keeps the server from still holding files in it.
            smtp.Kill(true);
            smtp.WaitForExit();
            smtp.Dispose();
            Directory.Delete(Root, true);
        }

        private static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the listener is stopped again so aiosmtpd
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void WaitForPort(int port)
        {
            // Up to 100 attempts 100 ms apart, about ten seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new TimeoutException("aiosmtpd did not start on port " + port);
        }

        private static string FindRepo()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            // If no ancestor holds the script, Parent ends up null and the loop fails with a
            // NullReferenceException.
            while (!File.Exists(Path.Combine(dir.FullName, "PowerShell", "CAExpiryMonitor.ps1")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
