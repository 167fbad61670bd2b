/*
 * Each test builds a settings document from the Drive and Host helpers. Monitor loads it into
 * App.cfg.doc, starts a Deamon, captures what Log writes to the console, and stops the Deamon once
 * a chosen line appears. The tests then check the LastMonitored stamps written into the document,
 * mails found through ProgramTests.Mails, and Schedules saved to Settings.xml. All of them replace
 * the one shared App.cfg.doc, so they sit in the Settings collection, which keeps xUnit from
 * running them in parallel with each other.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using DiskFerretCore;
using Xunit;

namespace DiskFerretTests
{
    /// <summary>
    /// The monitoring job through Deamon, with the settings loaded into App.cfg.doc, this
    /// machine's drives answered by the WMI stand-in, and mail to the test command's aiosmtpd.
    /// </summary>
    [Collection("Settings")]
    public class MonitorTests
    {
        /// <summary>
        /// The extra text is placed inside the Drive element, which lets a test preset a child such
        /// as LastMonitored.
        /// </summary>
        public static string Drive(string name, int threshold, int thresholdType, string email, string extra = "", int scanOnAlert = 0)
        {
            return "<Drive><Name>" + name + "</Name><Threshold>" + threshold + "</Threshold><ThresholdType>" + thresholdType
                + "</ThresholdType><AlertUnits>1</AlertUnits><AlertUnitType>0</AlertUnitType>"
                + "<ScanOnAlert>" + scanOnAlert + "</ScanOnAlert><ScanFilePath>/tmp/scan</ScanFilePath><Email>" + email + "</Email>" + extra + "</Drive>";
        }

        public static string Host(string name, string drives, string domain = "", string user = "", string pwd = "")
        {
            return "<Host><Name>" + name + "</Name><Domain>" + domain + "</Domain><User>" + user + "</User><Pwd>" + pwd + "</Pwd>" + drives + "</Host>";
        }

        /// <summary>
        /// Loads settings with these hosts (Interval first), runs Deamon until it logs the line
        /// `until`, stops it and returns what it logged.
        /// </summary>
        public static string Monitor(string hosts, string until, int interval = 100)
        {
            App.cfg.doc.LoadXml("<Settings><DriveMonitors><Interval>" + interval + "</Interval>" + hosts + "</DriveMonitors>"
                + "<Email><SmtpServer>127.0.0.1</SmtpServer><SmtpPort>8025</SmtpPort><From>diskferret@localhost</From></Email></Settings>");
            StringWriter log = new StringWriter();
            TextWriter console = Console.Out;
            // Log writes from the Deamon's worker while this thread reads the text, so the writer
            // is wrapped as synchronized.
            Console.SetOut(TextWriter.Synchronized(log));
            Deamon deamon = new Deamon();
            try
            {
                // This polls every 100 ms for up to 200 rounds, about 20 seconds. Appending the
                // newline makes the match cover a whole log line, not a prefix of a longer one.
                for (int i = 0; i < 200 && !log.ToString().Contains(until + Environment.NewLine); i++)
                    System.Threading.Thread.Sleep(100);
            }
            finally
            {
                // Stopping in finally ends the worker even when waiting throws. Restoring the
                // console keeps later tests from writing into this capture.
                deamon.Stop();
                Console.SetOut(console);
            }
            // If the wait ran out without the line, the test fails here.
            Assert.Contains(until + Environment.NewLine, log.ToString());
            return log.ToString();
        }

        static XmlNode Disk(int host, int drive)
        {
            // Hosts are counted across the whole document and drives within that host, both in
            // document order.
            return App.cfg.doc.SelectNodes("//Host")[host].SelectNodes("Drive")[drive];
        }

        [Fact]
        public void LowDriveIsStampedAndMailed()
        {
            // A fresh address lets Mails pick out only this test's mail from the shared Maildir.
            string to = Guid.NewGuid() + "@localhost";
            string log = Monitor(Host("localhost", Drive("/", 101, DeamonMonitor.TYPE_PERCENT, to)), "Not time to monitor /");

            Assert.DoesNotContain("Exception", log);
            long stamped = Convert.ToInt64(Disk(0, 0)["LastMonitored"].InnerText);
            // LastMonitored holds milliseconds since 1970 UTC, as ToJavaTime gives. The stamp must
            // lie between now and 60000 ms earlier.
            Assert.InRange(DateUtils.ToJavaTime(DateTime.Now) - stamped, 0, 60000);
            string mail = Assert.Single(ProgramTests.Mails("To: " + to));
            Assert.Contains("Subject: Drive / on localhost is low on disk space!", mail);
        }

        [Fact]
        public void DriveThatIsNotLowIsStampedAndNotMailedAndTypeNoneIsNeverChecked()
        {
            string to = Guid.NewGuid() + "@localhost";
            // The first drive has threshold 0, so it is expected to be checked but not found low.
            // The second drive is TYPE_NONE, so it must never be stamped, even with threshold 101.
            Monitor(Host("localhost", Drive("/", 0, DeamonMonitor.TYPE_PERCENT, to) + Drive("/", 101, DeamonMonitor.TYPE_NONE, to)),
                    "Not time to monitor /");

            Assert.NotNull(Disk(0, 0)["LastMonitored"]);
            Assert.Null(Disk(0, 1)["LastMonitored"]);
            Assert.Empty(ProgramTests.Mails("To: " + to));
        }

        [Fact]
        public void DriveMonitoredWithinItsAlertUnitsIsNotCheckedAgain()
        {
            string to = Guid.NewGuid() + "@localhost";
            // Presetting LastMonitored to now should make the job skip the drive. The stamp stays
            // exactly this value and no mail is sent.
            string then = Convert.ToString(DateUtils.ToJavaTime(DateTime.Now));
            Monitor(Host("localhost", Drive("/", 101, DeamonMonitor.TYPE_PERCENT, to, "<LastMonitored>" + then + "</LastMonitored>")),
                    "Not time to monitor /");

            Assert.Equal(then, Disk(0, 0)["LastMonitored"].InnerText);
            Assert.Empty(ProgramTests.Mails("To: " + to));
        }

        [Fact]
        public void StopWakesTheWorkerFromAPauseLongerThanItWaits()
        {
            // Interval 60000 puts the worker into a long pause after its first pass. The
            // half-second sleep gives the stopped worker time to fail before the log is checked.
            string log = Monitor(Host("localhost", Drive("/", 0, DeamonMonitor.TYPE_PERCENT, "nobody@localhost")), "Monitoring /", 60000);
            // Stop interrupts the pause after about 30 seconds; an uncaught interrupt would end
            // the whole process here.
            System.Threading.Thread.Sleep(500);
            Assert.DoesNotContain("Exception", log);
        }

        [Fact]
        public void UnreachableHostIsLoggedAndTheNextHostIsStillChecked()
        {
            string to = Guid.NewGuid() + "@localhost";
            string log = Monitor(Host("unreachable.invalid", Drive("/", 0, DeamonMonitor.TYPE_PERCENT, to))
                                 + Host("localhost", Drive("/", 0, DeamonMonitor.TYPE_PERCENT, to)), "Not time to monitor /");

            Assert.Contains("The RPC server is unavailable", log);
            Assert.Null(Disk(0, 0)["LastMonitored"]);
            Assert.NotNull(Disk(1, 0)["LastMonitored"]);
        }

        [Fact]
        public void LowDriveWithScanOnAlertQueuesAScanInTheSavedSettings()
        {
            string to = Guid.NewGuid() + "@localhost";
            // The host's Pwd is stored encrypted, as it is in real settings. The check at the end
            // decrypts the queued scan's pwd back to "s3cret".
            string pwd = new TripleDES().Encrypt("s3cret");
            string settings = Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), "Settings.xml");
            // AddSchedule followed by Save writes the real Settings.xml beside the assembly. The
            // file's original text is kept here and written back in finally, so later tests and
            // programs read the original settings.
            string shipped = File.ReadAllText(settings);
            try
            {
                Monitor(Host("localhost", Drive("/", 101, DeamonMonitor.TYPE_PERCENT, to, "", 0), "DOM", "admin", pwd), "Not time to monitor /");
                // With ScanOnAlert 0, a low drive must queue no scan.
                Assert.Null(App.cfg.doc.SelectSingleNode("//Schedule"));

                // Monitor reloads the document, so nothing from the first run carries over. This
                // time the result is read from the file to show the schedule was saved.
                Monitor(Host("localhost", Drive("/", 101, DeamonMonitor.TYPE_PERCENT, to, "", 1), "DOM", "admin", pwd), "Not time to monitor /");
                XmlDocument saved = new XmlDocument();
                saved.Load(settings);
                XmlNode schedule = Assert.Single(saved.SelectNodes("/Settings/Schedules/Schedule").Cast<XmlNode>());
                // The scan name is the host and drive as a UNC path, and paths adds a trailing
                // "$". fServiceCredentials reads "false" because the host gives its own domain,
                // user and pwd.
                Assert.Equal(@"\\localhost\/", schedule["name"].InnerText);
                Assert.Equal(@"\\localhost\/$", schedule["paths"].InnerText);
                Assert.Equal("/tmp/scan", schedule["scanFilePath"].InnerText);
                Assert.Equal("0", schedule["frequency"].InnerText);
                Assert.Equal("1", schedule["status"].InnerText);
                Assert.Equal("true", schedule["email"].InnerText);
                Assert.Equal(to, schedule["emailAddress"].InnerText);
                Assert.Equal("false", schedule["fServiceCredentials"].InnerText);
                Assert.Equal("DOM", schedule["domain"].InnerText);
                Assert.Equal("admin", schedule["user"].InnerText);
                Assert.Equal("s3cret", new TripleDES().Decrypt(schedule["pwd"].InnerText));
            }
            finally
            {
                File.WriteAllText(settings, shipped);
            }
        }
    }
}
