/*
 * Sets up and runs a PowerShell-based certificate expiry monitor from a WPF window. At startup it
 * creates a folder tree under ProgramData, finds pwsh.exe, and loads a JSON settings file into the
 * form, first writing a default template if the file is missing. The buttons check prerequisites,
 * install PowerShell from an MSI, run the monitoring script once, install, stop or remove it as an
 * nssm.exe service, save the form back to JSON and write an SMTP credential file. Every external
 * program runs through RunProcessAsync. PwshPath is shared state: it is found at startup and
 * looked up again when needed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.VisualBasic;

namespace CAExpiryInstaller
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// All other paths are derived from this fixed root. The Logs and Reports panel and the SMTP
        /// credential use the folders and file set in the form, and these fixed paths when blank.
        /// </summary>
        private readonly string Root = @"C:\ProgramData\CAExpiryMonitor";
        private readonly string Tools;
        private readonly string Logs;
        private readonly string Reports;
        private readonly string Config;
        /// <summary>
        /// The service handlers check this with File.Exists before each action. Install reports a
        /// missing file as an error. Stop and remove only write a status line.
        /// </summary>
        private readonly string Nssm;
        private readonly string CredFile;

        /// <summary>
        /// PwshPath is null when no pwsh.exe was found. RequirePwshOrWarn searches again only in
        /// that case, and the Check button always searches again.
        /// </summary>
        private string PwshPath;

        /// <summary>
        /// These are read from the text boxes on every access, so the log view, the Open buttons
        /// and Save follow edits at once without a reload. A whitespace-only field counts as blank.
        /// </summary>
        private string LogsDir => string.IsNullOrWhiteSpace(fLogsDir.Text) ? Logs : fLogsDir.Text.Trim();
        private string ReportsDir => string.IsNullOrWhiteSpace(fReportsDir.Text) ? Reports : fReportsDir.Text.Trim();
        private string CredPath => string.IsNullOrWhiteSpace(fCredFile.Text) ? CredFile : fCredFile.Text.Trim();

        public MainWindow()
        {
            // InitializeComponent must run first, because the load call at the end of the
            // constructor writes into the form's controls.
            InitializeComponent();
            Tools = Path.Combine(Root, "tools");
            Logs = Path.Combine(Root, "Logs");
            Reports = Path.Combine(Root, "Reports");
            Config = Path.Combine(Root, "config", "CAExpiryMonitor.settings.json");
            CredFile = Path.Combine(Root, "secrets", "smtp.cred");
            Nssm = Path.Combine(Tools, "nssm.exe");

            // CreateDirectory does nothing for a folder that already exists, so this runs without
            // error on every start. The secrets folder must exist before Export-Clixml writes the
            // default credential file.
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(Tools);
            Directory.CreateDirectory(Path.Combine(Root, "config"));
            Directory.CreateDirectory(Path.Combine(Root, "PowerShell"));
            Directory.CreateDirectory(Path.Combine(Root, "GUI"));
            Directory.CreateDirectory(Path.Combine(Root, "secrets"));
            Directory.CreateDirectory(Logs);
            Directory.CreateDirectory(Reports);

            // Detection happens once here. A later install of PowerShell is picked up by the Check
            // button or by RequirePwshOrWarn.
            PwshPath = FindPwsh();

            // Load config into the form once at startup
            btnLoadAll_Click(this, new RoutedEventArgs());
        }

        // ---------- helpers ----------
        private string FindPwsh()
        {
            // The lookup tries three places in order: a bundled copy under tools\pwsh, then the
            // first match from `where pwsh`, then the standard install folder. It returns null if
            // none of them holds the file.
            string localPwshPath = Path.Combine(Tools, "pwsh", "pwsh.exe");
            if (File.Exists(localPwshPath))
                return localPwshPath;

            // Any failure to start cmd.exe or to read its output is swallowed, so detection moves
            // on to the fixed install path.
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", "/c where pwsh")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = new Process { StartInfo = psi };
                p.Start();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();

                // `where` prints one match per line, and the split drops the CR/LF pairs. For
                // example, output of "C:\A\pwsh.exe\r\nC:\B\pwsh.exe\r\n" yields two entries, and
                // the first one is tested. Empty output yields no entries, so first is null.
                var paths = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var first = paths.FirstOrDefault();
                if (!string.IsNullOrWhiteSpace(first) && File.Exists(first))
                    return first.Trim();
            }
            catch { }

            var candidate = @"C:\Program Files\PowerShell\7\pwsh.exe";
            if (File.Exists(candidate))
                return candidate;

            return null;
        }

        /// <summary>
        /// A missing pwsh ends the handler through an exception, which the caller's catch block
        /// shows to the user. Detection is retried only when PwshPath is null. A path that was
        /// found earlier but has since been deleted throws without a new search.
        /// </summary>
        private void RequirePwshOrWarn()
        {
            if (PwshPath == null)
                PwshPath = FindPwsh();

            if (PwshPath == null || !File.Exists(PwshPath))
                throw new InvalidOperationException(
                    "PowerShell 7 (pwsh.exe) introuvable. Dépose le MSI PowerShell-7*.msi dans tools puis clique 'Install Missing'.");
        }

        /// <summary>
        /// A PowerShell single-quoted string treats only the quote as special, so backslashes and
        /// all other characters pass through unchanged.
        /// </summary>
        internal static string Esc(string s)
        {
            return s.Replace("'", "''");
        }

        /// <summary>
        /// Never throws to the caller. Start failures or exceptions show a message box and return
        /// -1, so -1 can mean either a launch failure or a real exit code of -1. Input, when given,
        /// is written to the child's stdin as one UTF-8 line, so it stays off the command line.
        /// </summary>
        private async Task<int> RunProcessAsync(string exe, string args, string input = null)
        {
            try
            {
                var tcs = new TaskCompletionSource<int>();
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    Arguments = args,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    RedirectStandardInput = input != null,
                    StandardInputEncoding = input != null ? new UTF8Encoding(false) : null
                };
                // EnableRaisingEvents must be true or Exited never fires and the await never
                // completes. The handler is attached before Start, so a process that exits at once
                // still completes the task.
                using var p = new Process { StartInfo = psi, EnableRaisingEvents = true };

                p.Exited += (s, e) =>
                {
                    // Reading ExitCode can throw inside the event. The task is then completed with
                    // -1 rather than left pending.
                    try { tcs.TrySetResult(p.ExitCode); }
                    catch { tcs.TrySetResult(-1); }
                };

                // When Start returns false, no process was started and Exited will not fire, so
                // the method returns -1 at once.
                if (!p.Start())
                    return -1;
                if (input != null)
                {
                    // WriteLine adds the newline that the child's ReadLine waits for. Closing
                    // stdin gives the child end-of-input, so it is never left waiting for more.
                    p.StandardInput.WriteLine(input);
                    p.StandardInput.Close();
                }

                // ConfigureAwait(true) resumes on the UI thread, so callers can update controls
                // after the await. The Process is disposed only after the exit code has arrived.
                return await tcs.Task.ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error executing process: " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Each long-running handler disables these four buttons while it runs and enables them
        /// again in its finally block, even after an exception.
        /// </summary>
        private void ToggleServiceButtons(bool enabled)
        {
            btnInstallSvc.IsEnabled = enabled;
            btnStopSvc.IsEnabled = enabled;
            btnRemoveSvc.IsEnabled = enabled;
            btnTestRun.IsEnabled = enabled;
        }

        /// <summary>
        /// This can be run again at any time, and btnInstallAll_Click calls it after msiexec to
        /// show the new state. PSPKI counts as present when the tools\PSPKI folder exists.
        /// </summary>
        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            // refresh detection
            PwshPath = FindPwsh();

            txtPrereq.Clear();
            bool havePwsh = PwshPath != null && File.Exists(PwshPath);
            bool havePSPKI = Directory.Exists(Path.Combine(Tools, "PSPKI"));
            bool haveNssm = File.Exists(Nssm);

            chkPwsh.IsChecked = havePwsh;
            chkPSPKI.IsChecked = havePSPKI;
            chkNssm.IsChecked = haveNssm;

            txtPrereq.AppendText(
                "pwsh.exe : " +
                (havePwsh ? "OK (" + PwshPath + ")" : "Missing") +
                "\n");
            var pwshMsi = Directory.GetFiles(Tools, "PowerShell-7*.msi", SearchOption.TopDirectoryOnly).FirstOrDefault();
            // The MSI hint appears only when pwsh is missing and a matching MSI sits directly in
            // tools.
            if (!havePwsh && pwshMsi != null)
                txtPrereq.AppendText("  - MSI found: " + Path.GetFileName(pwshMsi) + " (Install Missing)\n");
            txtPrereq.AppendText("PSPKI : " + (havePSPKI ? "OK" : "Missing") + "\n");
            txtPrereq.AppendText("nssm.exe : " + (haveNssm ? "OK" : "Missing") + "\n");
        }

        /// <summary>
        /// This handler only installs PowerShell. Without an MSI it stops after writing a status
        /// line, and the prerequisite check is not repeated.
        /// </summary>
        private async void btnInstallAll_Click(object sender, RoutedEventArgs e)
        {
            txtPrereq.Text = "Installing PowerShell 7 if MSI is present...\n";
            var pwshMsi = Directory.GetFiles(Tools, "PowerShell-7*.msi", SearchOption.TopDirectoryOnly).FirstOrDefault();
            if (pwshMsi == null)
            {
                txtPrereq.AppendText("No MSI found.\n");
                return;
            }

            // /qn runs msiexec with no UI and /norestart blocks a reboot. The raw msiexec exit
            // code is shown: 0 means success.
            var c = await RunProcessAsync("msiexec.exe", $"/i \"{pwshMsi}\" /qn /norestart");
            txtPrereq.AppendText($"msiexec exit: {c}\n");
            btnCheck_Click(sender, e);
        }

        private async void btnTestRun_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This check runs inside the try, so a missing pwsh shows a warning, and the
                // finally block still hides the progress bar and enables the buttons.
                RequirePwshOrWarn();
                ToggleServiceButtons(false);
                pbRun.Visibility = Visibility.Visible;
                txtSvcOut.Text = "Running (one-shot)… please wait…";

                string script = Path.Combine(Root, "PowerShell", "CAExpiryMonitor.ps1");
                // The script reads the settings file on disk, not the form, so unsaved edits are
                // not used until Save is clicked. pwsh runs with a hidden window, and the await
                // lasts until the script exits.
                string args = $"-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"{script}\" -Mode Once -Config \"{Config}\"";
                var code = await RunProcessAsync(PwshPath, args);

                txtSvcOut.Text = code == 0
                    ? "Done. See Logs & Reports panel below."
                    : $"Finished with exit code {code}. Check logs.";

                // The log and report lists are refreshed after every run, whatever the exit code,
                // so partial output is visible too.
                btnRefreshLists_Click(sender, e);
                MessageBox.Show("Run finished.", "CAExpiryMonitor", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Run Now", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtSvcOut.Text = "Run error: " + ex.Message;
            }
            finally
            {
                pbRun.Visibility = Visibility.Collapsed;
                ToggleServiceButtons(true);
            }
        }

        private async void btnInstallSvc_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RequirePwshOrWarn();
                if (!File.Exists(Nssm))
                    throw new InvalidOperationException("nssm.exe introuvable dans tools.");

                ToggleServiceButtons(false);
                pbRun.Visibility = Visibility.Visible;
                txtSvcOut.Text = "Installing/Restarting service…";

                string script = Path.Combine(Root, "PowerShell", "CAExpiryMonitor.ps1");
                string svcArgs = $"-NoLogo -NoProfile -ExecutionPolicy Bypass -File \"{script}\" -Mode Service -Config \"{Config}\"";

                // nssm takes the pwsh path as the service program and everything after it as that
                // program's arguments. The script therefore runs in Service mode under the
                // service.
                var c1 = await RunProcessAsync(Nssm, $"install CAExpiryMonitor \"{PwshPath}\" {svcArgs}");
                // The steps run one after another, and each runs whatever the earlier exit codes
                // were. All six codes are shown together so a failed step can be spotted.
                var c2 = await RunProcessAsync(Nssm, $"set CAExpiryMonitor AppDirectory \"{Path.Combine(Root, "PowerShell")}\"");
                var c3 = await RunProcessAsync(Nssm, "set CAExpiryMonitor Start SERVICE_AUTO_START");
                // The service log files always go under the fixed Logs path, even when the form
                // names a different logs folder.
                var c4 = await RunProcessAsync(Nssm, $"set CAExpiryMonitor AppStdout \"{Path.Combine(Logs, "service.out.log")}\"");
                var c5 = await RunProcessAsync(Nssm, $"set CAExpiryMonitor AppStderr \"{Path.Combine(Logs, "service.err.log")}\"");
                var code = await RunProcessAsync(Nssm, "restart CAExpiryMonitor");

                txtSvcOut.Text = $"Service installed/restarted. (codes: {c1},{c2},{c3},{c4},{c5},{code})";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Service install", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtSvcOut.Text = "Service install error: " + ex.Message;
            }
            finally
            {
                pbRun.Visibility = Visibility.Collapsed;
                ToggleServiceButtons(true);
            }
        }

        private async void btnStopSvc_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!File.Exists(Nssm))
                {
                    txtSvcOut.Text = "nssm.exe missing.";
                    return;
                }

                ToggleServiceButtons(false);
                pbRun.Visibility = Visibility.Visible;
                txtSvcOut.Text = "Stopping service…";

                var code = await RunProcessAsync(Nssm, "stop CAExpiryMonitor");
                txtSvcOut.Text = $"Service stopped. (code {code})";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Stop service", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtSvcOut.Text = "Service stop error: " + ex.Message;
            }
            finally
            {
                pbRun.Visibility = Visibility.Collapsed;
                ToggleServiceButtons(true);
            }
        }

        private async void btnRemoveSvc_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!File.Exists(Nssm))
                {
                    txtSvcOut.Text = "nssm.exe missing.";
                    return;
                }

                ToggleServiceButtons(false);
                pbRun.Visibility = Visibility.Visible;
                txtSvcOut.Text = "Uninstalling service…";

                // The confirm argument makes nssm remove the service without asking for
                // confirmation.
                var code = await RunProcessAsync(Nssm, "remove CAExpiryMonitor confirm");
                txtSvcOut.Text = $"Service removed. (code {code})";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Remove service", MessageBoxButton.OK, MessageBoxImage.Warning);
                txtSvcOut.Text = "Service remove error: " + ex.Message;
            }
            finally
            {
                pbRun.Visibility = Visibility.Collapsed;
                ToggleServiceButtons(true);
            }
        }

        private void btnLoadAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // On first use a template is written so the form always has a file to load. The
                // template uses the same default values as the fallbacks below.
                if (!File.Exists(Config))
                {
                    string tpl = "{\n" +
"  \"CAName\": \"ca01.corp.example\\\\Example Issuing CA\",\n" +
"  \"Days\": 40,\n" +
"  \"Run\": {\n" +
"    \"Mode\": \"DailyTime\",\n" +
"    \"DailyTime\": \"07:00\",\n" +
"    \"IntervalHours\": 24,\n" +
"    \"Weekly\": { \"DayOfWeek\": \"Monday\", \"Time\": \"07:00\" },\n" +
"    \"Monthly\": { \"Day\": \"1\", \"Time\": \"07:00\" }\n" +
"  },\n" +
"  \"Output\": {\n" +
"    \"ReportsDir\": \"C:\\\\ProgramData\\\\CAExpiryMonitor\\\\Reports\",\n" +
"    \"LogsDir\": \"C:\\\\ProgramData\\\\CAExpiryMonitor\\\\Logs\",\n" +
"    \"KeepDays\": 120\n" +
"  },\n" +
"  \"Mail\": {\n" +
"    \"SmtpServer\": \"relay.corp.example\",\n" +
"    \"SmtpPort\": 25,\n" +
"    \"UseSsl\": true,\n" +
"    \"From\": \"pki-alerts@corp.example\",\n" +
"    \"To\": [\"pki-alerts@corp.example\"],\n" +
"    \"SendOnlyIfFindings\": false,\n" +
"    \"UseCredentialFile\": true,\n" +
"    \"CredentialFile\": \"C:\\\\ProgramData\\\\CAExpiryMonitor\\\\secrets\\\\smtp.cred\",\n" +
"    \"User\": \"\",\n" +
"    \"Pass\": \"\"\n" +
"  },\n" +
"  \"Query\": {\n" +
"    \"PreferPSPKI\": true,\n" +
"    \"IncludeRevoked\": false,\n" +
"    \"MaxRows\": 100000\n" +
"  }\n" +
"}";
                    Directory.CreateDirectory(Path.GetDirectoryName(Config));
                    // UTF8Encoding(false) writes the file without a byte-order mark.
                    File.WriteAllText(Config, tpl, new UTF8Encoding(false));
                }

                string json = File.ReadAllText(Config, Encoding.UTF8);
                txtJsonRaw.Text = json;
                // Parse or AsObject throws if the file is not a JSON object. The catch then shows
                // the error, and the form keeps its earlier values.
                var root = JsonNode.Parse(json).AsObject();

                // fill widgets
                fCAName.Text = root["CAName"]?.GetValue<string>() ?? "";
                fReportsDir.Text = root["Output"]?["ReportsDir"]?.GetValue<string>() ?? Reports;
                fLogsDir.Text = root["Output"]?["LogsDir"]?.GetValue<string>() ?? Logs;
                fMailFrom.Text = root["Mail"]?["From"]?.GetValue<string>() ?? "";
                // The To array is joined with commas. For example, ["a","b"] gives "a,b", and a
                // null entry becomes an empty string between commas.
                fMailTo.Text = string.Join(",", (root["Mail"]?["To"] as JsonArray ?? new JsonArray()).Select(x => x?.GetValue<string>() ?? ""));
                fSmtpServer.Text = root["Mail"]?["SmtpServer"]?.GetValue<string>() ?? "";
                fSmtpPort.Text = (root["Mail"]?["SmtpPort"]?.GetValue<int>() ?? 25).ToString();
                fUseSsl.IsChecked = root["Mail"]?["UseSsl"]?.GetValue<bool>() ?? true;
                fUseCredFile.IsChecked = root["Mail"]?["UseCredentialFile"]?.GetValue<bool>() ?? true;
                fCredFile.Text = root["Mail"]?["CredentialFile"]?.GetValue<string>() ?? CredFile;
                fDays.Text = (root["Days"]?.GetValue<int>() ?? 40).ToString();
                fKeepDays.Text = (root["Output"]?["KeepDays"]?.GetValue<int>() ?? 120).ToString();
                fPreferPSPKI.IsChecked = root["Query"]?["PreferPSPKI"]?.GetValue<bool>() ?? true;
                fIncludeRevoked.IsChecked = root["Query"]?["IncludeRevoked"]?.GetValue<bool>() ?? false;
                fMaxRows.Text = (root["Query"]?["MaxRows"]?.GetValue<int>() ?? 100000).ToString();

                string mode = root["Run"]?["Mode"]?.GetValue<string>() ?? "DailyTime";
                // If no item's content matches the mode, the combo box keeps its previous
                // selection.
                SelectComboByContent(fMode, mode);
                fDailyTime.Text = root["Run"]?["DailyTime"]?.GetValue<string>() ?? "07:00";
                fWeeklyDay.Text = root["Run"]?["Weekly"]?["DayOfWeek"]?.GetValue<string>() ?? "Monday";
                fWeeklyTime.Text = root["Run"]?["Weekly"]?["Time"]?.GetValue<string>() ?? "07:00";
                // Day may be stored as a JSON string or a number, so it is read as raw JSON with
                // the quotes trimmed. For example, "1" gives 1 and the number 15 gives 15.
                fMonthlyDay.Text = root["Run"]?["Monthly"]?["Day"]?.ToJsonString().Trim('\"') ?? "1";
                fMonthlyTime.Text = root["Run"]?["Monthly"]?["Time"]?.GetValue<string>() ?? "07:00";
                fIntervalHours.Text = (root["Run"]?["IntervalHours"]?.GetValue<int>() ?? 24).ToString();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error loading config: " + ex.Message);
            }
        }

        /// <summary>
        /// The whole file is rebuilt from the form, and the raw JSON text box is ignored. Any key
        /// the form does not hold is lost, and SendOnlyIfFindings, User and Pass are always written
        /// with fixed values.
        /// </summary>
        private void btnSaveAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Rebuild JSON from widgets
                var root = new JsonObject();
                root["CAName"] = fCAName.Text;
                // A number that fails to parse falls back to its default. For example, "abc" in
                // Days is saved as 40.
                root["Days"] = int.TryParse(fDays.Text, out int days) ? days : 40;

                var run = new JsonObject();
                var modeItem = fMode.SelectedItem as ComboBoxItem;
                // With no mode selected, DailyTime is saved, which matches the load default.
                run["Mode"] = modeItem?.Content?.ToString() ?? "DailyTime";
                run["DailyTime"] = string.IsNullOrWhiteSpace(fDailyTime.Text) ? "07:00" : fDailyTime.Text.Trim();
                run["IntervalHours"] = int.TryParse(fIntervalHours.Text, out int interval) ? interval : 24;

                var weekly = new JsonObject();
                weekly["DayOfWeek"] = string.IsNullOrWhiteSpace(fWeeklyDay.Text) ? "Monday" : fWeeklyDay.Text.Trim();
                weekly["Time"] = string.IsNullOrWhiteSpace(fWeeklyTime.Text) ? "07:00" : fWeeklyTime.Text.Trim();
                run["Weekly"] = weekly;

                var monthly = new JsonObject();
                // A day that parses is saved as a JSON number and anything else as a trimmed
                // string. For example, "15" becomes 15 and " abc " becomes "abc", so both forms
                // load back through the raw-text path.
                monthly["Day"] = int.TryParse(fMonthlyDay.Text, out int monthDay) ? monthDay : JsonValue.Create(fMonthlyDay.Text.Trim());
                monthly["Time"] = string.IsNullOrWhiteSpace(fMonthlyTime.Text) ? "07:00" : fMonthlyTime.Text.Trim();
                run["Monthly"] = monthly;

                root["Run"] = run;

                var output = new JsonObject();
                // The ReportsDir and LogsDir properties are used, so a blank field saves the fixed
                // default path instead of an empty string.
                output["ReportsDir"] = ReportsDir;
                output["LogsDir"] = LogsDir;
                output["KeepDays"] = int.TryParse(fKeepDays.Text, out int keep) ? keep : 120;
                root["Output"] = output;

                var mail = new JsonObject();
                mail["SmtpServer"] = fSmtpServer.Text;
                mail["SmtpPort"] = int.TryParse(fSmtpPort.Text, out int smtpPort) ? smtpPort : 25;
                mail["UseSsl"] = fUseSsl.IsChecked ?? true;
                mail["From"] = fMailFrom.Text;
                // The field is split on commas, with the entries trimmed and empty ones dropped.
                // For example, "a, b,,c " becomes ["a","b","c"], and an empty field gives an empty
                // array.
                mail["To"] = new JsonArray(fMailTo.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => JsonValue.Create(x)).ToArray());
                mail["SendOnlyIfFindings"] = false;
                mail["UseCredentialFile"] = fUseCredFile.IsChecked ?? true;
                mail["CredentialFile"] = CredPath;
                mail["User"] = "";
                mail["Pass"] = "";
                root["Mail"] = mail;

                var query = new JsonObject();
                query["PreferPSPKI"] = fPreferPSPKI.IsChecked ?? true;
                query["IncludeRevoked"] = fIncludeRevoked.IsChecked ?? false;
                query["MaxRows"] = int.TryParse(fMaxRows.Text, out int maxRows) ? maxRows : 100000;
                root["Query"] = query;

                var opts = new JsonSerializerOptions { WriteIndented = true };
                var outJson = root.ToJsonString(opts);

                Directory.CreateDirectory(Path.GetDirectoryName(Config));
                File.WriteAllText(Config, outJson, new UTF8Encoding(false));
                // The raw view is updated to show exactly what was written to disk.
                txtJsonRaw.Text = outJson;

                MessageBox.Show("Configuration saved.", "CAExpiryMonitor");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving config: " + ex.Message);
            }
        }

        private void SelectComboByContent(ComboBox combo, string value)
        {
            foreach (var item in combo.Items)
            {
                // The match is exact and case-sensitive, and the first matching item wins.
                if (item is ComboBoxItem cbi && (string)cbi.Content == value)
                {
                    combo.SelectedItem = cbi;
                    break;
                }
            }
        }

        private void btnRefreshLists_Click(object sender, RoutedEventArgs e)
        {
            // The whole log file is read into the text box each time. Until the script has written
            // the log, a placeholder is shown instead.
            var logPath = Path.Combine(LogsDir, "CAExpiryMonitor.log");
            string logText = File.Exists(logPath) ? File.ReadAllText(logPath, Encoding.UTF8) : "(no log yet)";

            txtLog.Text = logText;

            lstReports.Items.Clear();
            if (Directory.Exists(ReportsDir))
            {
                // Reports are listed newest first by last write time. A missing folder leaves the
                // list empty.
                foreach (var f in Directory.GetFiles(ReportsDir).OrderByDescending(File.GetLastWriteTime))
                {
                    lstReports.Items.Add(Path.GetFileName(f));
                }
            }
        }

        private void btnOpenLog_Click(object sender, RoutedEventArgs e)
        {
            // Shell execute opens the folder in the default file manager. If the folder does not
            // exist, nothing happens.
            if (Directory.Exists(LogsDir))
                Process.Start(new ProcessStartInfo(LogsDir) { UseShellExecute = true });
        }

        private void btnOpenReportsDir_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(ReportsDir))
                Process.Start(new ProcessStartInfo(ReportsDir) { UseShellExecute = true });
        }

        // SMTP cred
        private async void btnSmtpCred_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                RequirePwshOrWarn();
                string user = Interaction.InputBox("SMTP Username:", "SMTP Credential", "");
                string pass = Interaction.InputBox("SMTP Password:", "SMTP Credential", "");
                // Both prompts are shown before this check. A cancelled or blank username ends the
                // handler before anything is run. An empty password is passed on, and PowerShell
                // refuses it as an error.
                if (string.IsNullOrEmpty(user)) return;

                // The user sits inside a PowerShell single-quoted literal, so Esc doubles each
                // quote. For example, O'Neil becomes 'O''Neil'. The password is read from stdin as
                // UTF-8, so it never appears on the command line. The credential is then exported
                // with Export-Clixml to the credential file set in the form. Any error stops the
                // script with a nonzero exit code.
                string credCommand = $"$ErrorActionPreference='Stop';$u='{Esc(user)}';" +
                                     "$p=ConvertTo-SecureString ([IO.StreamReader]::new([Console]::OpenStandardInput()).ReadLine()) -AsPlainText -Force;" +
                                     $"$c=New-Object System.Management.Automation.PSCredential($u,$p);$c|Export-Clixml -Path '{CredPath.Replace("\\", "\\\\")}'";
                // EncodedCommand takes Base64 of UTF-16LE text, which is what Encoding.Unicode
                // produces. This keeps the script's quotes and semicolons from needing to be
                // escaped on the command line.
                string encodedCommand = Convert.ToBase64String(Encoding.Unicode.GetBytes(credCommand));

                ToggleServiceButtons(false);
                pbRun.Visibility = Visibility.Visible;
                txtSvcOut.Text = "Creating SMTP credential…";

                var code = await RunProcessAsync(PwshPath, $"-NoLogo -NoProfile -WindowStyle Hidden -EncodedCommand {encodedCommand}", pass);
                // Any nonzero code counts as failure. This includes -1, which RunProcessAsync also
                // returns when the launch itself fails.
                if (code != 0)
                {
                    txtSvcOut.Text = $"SMTP credential not created. (code {code})";
                    MessageBox.Show("SMTP credential not created.", "CAExpiryMonitor", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                txtSvcOut.Text = $"SMTP credential created. (code {code})";
                MessageBox.Show("SMTP credential created.", "CAExpiryMonitor");
            }
            catch (Exception ex)
            {
                MessageBox.Show("SMTP cred error: " + ex.Message);
            }
            finally
            {
                pbRun.Visibility = Visibility.Collapsed;
                ToggleServiceButtons(true);
            }
        }

        private void OnLinkNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Shell execute opens the link with the system's default handler, and any failure is
            // ignored. Setting Handled stops WPF from handling the navigation itself.
            try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
            e.Handled = true;
        }
    }
}
