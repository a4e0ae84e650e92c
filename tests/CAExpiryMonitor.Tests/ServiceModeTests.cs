/*
 * Starts the script in Service mode for each schedule kind and reads its standard output until the
 * "Next run at " line. It then kills the process and compares the logged time with what the
 * schedule implies, also checking that the same line is in the log.
 */
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using Xunit;

namespace CAExpiryMonitor.Tests
{
    /// <summary>
    /// The service that nssm starts: PowerShell/CAExpiryMonitor.ps1 -Mode Service logs its next run time.
    /// </summary>
    public class ServiceModeTests
    {
        // Each schedule is set to an hour ago, so its next run is one day, week or month after that.
        [Theory]
        [InlineData("DailyTime", false)]
        [InlineData("Weekly", false)]
        [InlineData("Monthly", false)]
        [InlineData("Monthly", true)]
        [InlineData("Interval", false)]
        public void Service_LogsTheNextRunThatRunSets(string mode, bool monthlyDayAsText)
        {
            using var root = new MonitorRoot();
            var hourAgo = DateTime.Now.AddHours(-1);
            string time = hourAgo.ToString("HH:mm");
            var run = root.Settings["Run"];
            run["Mode"] = mode;
            run["DailyTime"] = time;
            // IntervalHours only matters for Interval, whose next run is expected five hours after
            // start.
            run["IntervalHours"] = 5;
            run["Weekly"] = new JsonObject { ["DayOfWeek"] = hourAgo.DayOfWeek.ToString(), ["Time"] = time };
            run["Monthly"] = new JsonObject
            {
                ["Day"] = monthlyDayAsText ? JsonValue.Create(hourAgo.Day.ToString()) : JsonValue.Create(hourAgo.Day),
                ["Time"] = time
            };

            // Starting one second early leaves room for the seconds that the logged time drops.
            var started = DateTime.Now.AddSeconds(-1);
            using var process = root.Start("Service");
            string line;
            // Reads line by line; if output ends before the line appears, the exception carries
            // standard error.
            while (!(line = process.StandardOutput.ReadLine() ?? throw new Exception(process.StandardError.ReadToEnd())).Contains("Next run at "))
            {
            }
            var read = DateTime.Now;
            process.Kill(true);

            // 12 is the length of "Next run at ", and the 19 characters after it hold the
            // timestamp.
            var next = DateTime.ParseExact(line.Substring(line.IndexOf("Next run at ") + 12, 19), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Truncated to the minute, since the schedules are given as HH:mm.
            var minute = hourAgo.Date.AddHours(hourAgo.Hour).AddMinutes(hourAgo.Minute);
            switch (mode)
            {
                case "DailyTime": Assert.Equal(minute.AddDays(1), next); break;
                case "Weekly": Assert.Equal(minute.AddDays(7), next); break;
                case "Monthly": Assert.Equal(minute.AddMonths(1), next); break;
                // Interval counts from start, so the next run must lie five hours after a moment
                // between just before start and the reading of the line.
                default: Assert.InRange(next, started.AddHours(5), read.AddHours(5)); break;
            }
            Assert.Contains(line, root.Log);
        }
    }
}
