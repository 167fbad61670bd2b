/*
 * Runs a background worker that, on a repeating timer, reads drive-monitor settings from the
 * shared configuration document, queries each configured host's logical disks over WMI, and emails
 * an alert for any drive below its free-space threshold. The constructor starts the worker; Stop
 * clears the run flag that every loop polls, then interrupts the worker if it has not exited.
 * isTimeToMonitorHost and isTimeToMonitorDisk gate the work by comparing each drive's
 * LastMonitored stamp with its alert interval. Each check writes LastMonitored back into the
 * in-memory document. When an alert asks for a scan, a one-off schedule item is added to the
 * config and the config is saved.
 */
using System;
using System.Threading;
using System.Xml;
using System.Management;

namespace DiskFerretCore
{
    public class DeamonMonitor
    {
        /// <summary>
        /// Values of a drive's ThresholdType: free space as a percent of total size, in megabytes,
        /// or in gigabytes; TYPE_NONE turns checking off for that drive.
        /// </summary>
        public const int TYPE_PERCENT = 0;
        public const int TYPE_MB = 1;
        public const int TYPE_GB = 2;
        public const int TYPE_NONE = 3;

        Thread t_ = null;
        /// <summary>
        /// Cleared by Stop on the caller's thread and polled by the worker between hosts, drives
        /// and disks, so a pass in progress ends at its next check.
        /// </summary>
        bool fRun_ = true;

        /// <summary>
        /// Construction alone starts monitoring; each instance owns its own worker thread.
        /// </summary>
        public DeamonMonitor()
        {
            t_ = new Thread(RunDeamon);
            t_.Start();
        }

        /// <summary>
        /// Polls 300 times at 100 ms, so it waits at most about 30 seconds for the worker to see
        /// the cleared flag before interrupting it. It does not wait again after the interrupt.
        /// </summary>
        public void Stop()
        {
            Log.Info("DiskFerretCore.DeamonMonitor was asked to stop.");
            fRun_ = false;
            for (int i = 300; t_.IsAlive && i > 0; i--)
            {
                Thread.Sleep(100);
            }

            if (t_.IsAlive)
                t_.Interrupt();
        }

        void RunDeamon()
        {
            // Milliseconds between passes, kept across passes: a missing or unparsable Interval
            // leaves the last good value, or 10 seconds at first.
            int interval = 10000;

            while (fRun_)
            {
                try
                {
                    // Settings are read again on every pass, so edits to the shared config take
                    // effect on the next pass.
                    Config cfg = App.cfg;
                    XmlElement root = cfg.doc.DocumentElement;
                    XmlNode intervalNode = root.SelectSingleNode("//DriveMonitors/Interval");

                    if (intervalNode != null)
                    {
                        interval = Convert.ToInt32(intervalNode.InnerText);
                    }

                    XmlNode nodeMonitors = root.SelectSingleNode("//DriveMonitors");
                    // At the moment we cycle through each host that we need to monitor and forget
                    // about all of the hosts on your network that we are not monitoring.
                    if (nodeMonitors != null)
                    {
                        XmlNodeList listHostsToMonitor = nodeMonitors.SelectNodes("Host");
                        // Only the Host children of DriveMonitors are hosts; Interval is not. Each
                        // needs Name, Domain, User and Pwd children, or the null access is caught
                        // by the outer handler and the rest of the pass is skipped.
                        foreach (XmlNode hostToMonitor in listHostsToMonitor)
                        {
                            Log.Debug("Monitoring drives on host " + hostToMonitor["Name"].InnerText);
                            if (fRun_ == false)
                                break;

                            // The WMI connection is opened only when at least one of the host's
                            // drives is due.
                            if (isTimeToMonitorHost(hostToMonitor))
                            {
                                string hostName = hostToMonitor["Name"].InnerText;
                                string domain = hostToMonitor["Domain"].InnerText;
                                string user = hostToMonitor["User"].InnerText;
                                string pwd = hostToMonitor["Pwd"].InnerText;
                                if (pwd.Length > 0)
                                {
                                    pwd = new TripleDES().Decrypt(pwd);
                                }
                                XmlNodeList listDisks = hostToMonitor.SelectNodes("Drive");
                                ConnectionOptions options = new ConnectionOptions();
                                // Credentials are set only when domain, user and password are all
                                // non-empty; otherwise WMI connects as the running process's own
                                // identity.
                                if (domain.Length > 0 && user.Length > 0 && pwd.Length > 0)
                                {
                                    options.Username = domain + "\\" + user;
                                    options.Password = pwd;
                                }

                                // A failure for one host, such as an unreachable machine or denied
                                // access, is logged here, and the loop moves on to the next host.
                                try
                                {
                                    ObjectQuery query = new ObjectQuery("SELECT Size, FreeSpace, Name, FileSystem FROM Win32_LogicalDisk");
                                    ManagementScope scope = new ManagementScope("\\\\" + hostName + "\\root\\cimv2", options);

                                    // The query runs once per host, and its results are enumerated
                                    // again for each due drive.
                                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query))
                                    using (ManagementObjectCollection queryCollection = searcher.Get())
                                    foreach (XmlNode diskNode in listDisks)
                                    {
                                        if (fRun_ == false)
                                            break;

                                        if (isTimeToMonitorDisk(diskNode))
                                        {
                                            Log.Debug("Monitoring " + diskNode["Name"].InnerText);
                                            // Every one of these child elements must exist and
                                            // hold a number where one is converted. A missing or
                                            // bad value throws to the host-level handler, which
                                            // skips this host's remaining drives.
                                            int alert = Convert.ToInt32(diskNode["Threshold"].InnerText);
                                            int alertType = Convert.ToInt32(diskNode["ThresholdType"].InnerText);
                                            int alertInterval = Convert.ToInt32(diskNode["AlertUnits"].InnerText);
                                            int alertIntervalType = Convert.ToInt32(diskNode["AlertUnitType"].InnerText);
                                            bool scanOnAlert = Convert.ToInt32(diskNode["ScanOnAlert"].InnerText) == 1;
                                            string scanPath = diskNode["ScanFilePath"].InnerText;
                                            string sDiskletter = diskNode["Name"].InnerText;
                                            string toEmail = diskNode["Email"].InnerText;

                                            if (diskNode["LastMonitored"] == null)
                                            {
                                                diskNode.AppendChild(cfg.doc.CreateElement("LastMonitored"));
                                            }

                                            // The stamp is set before any disk is matched, so the
                                            // drive counts as checked even when no disk of that
                                            // name is found. Its units are the milliseconds that
                                            // isTimeToMonitorDisk compares against.
                                            diskNode["LastMonitored"].InnerText = Convert.ToString(DateUtils.ToJavaTime(DateTime.Now));

                                            foreach (ManagementObject disk in queryCollection)
                                            {
                                                if (fRun_ == false)
                                                    break;

                                                string name = disk["Name"].ToString();

                                                // The comparison ignores case, so a configured "c:"
                                                // matches the WMI name "C:".
                                                if (sDiskletter.ToLower().CompareTo(name.ToLower()) == 0)
                                                {
                                                    // Decimal keeps the fractional part of the divisions
                                                    // below.
                                                    decimal size = Convert.ToInt64(disk["Size"]);
                                                    decimal freeSpace = Convert.ToInt64(disk["FreeSpace"]);

                                                    string emailSubject = String.Format("Drive {0} on {1} is low on disk space!", name, hostName);

                                                    bool fLowSpace = false;

                                                    // Example for percent: size 100 GB, free 8 GB and
                                                    // alert 10 give 8 < 10, so the drive is low. For
                                                    // megabytes: 500 MiB free with alert 1024 is low.
                                                    // Zero free space is always low. Any other alertType
                                                    // leaves fLowSpace false.
                                                    switch (alertType)
                                                    {
                                                        case TYPE_PERCENT:
                                                            if ((freeSpace == 0) || ((decimal.Divide(freeSpace, size) * 100) < alert))
                                                            {
                                                                fLowSpace = true;
                                                            }
                                                            break;
                                                        case TYPE_MB:
                                                            if ((freeSpace == 0) || (decimal.Divide(freeSpace, 1024 * 1024) < alert))
                                                            {
                                                                fLowSpace = true;
                                                            }
                                                            break;
                                                        case TYPE_GB:
                                                            if ((freeSpace == 0) || (decimal.Divide(freeSpace, 1024 * 1024 * 1024) < alert))
                                                            {
                                                                fLowSpace = true;
                                                            }
                                                            break;
                                                    }

                                                    // The matching disk has been found and is not low,
                                                    // so scanning the remaining disks stops without an
                                                    // alert.
                                                    if (!fLowSpace) break;

                                                    // Any type other than MB or percent is labelled GB.
                                                    // Interval type 0 means minutes, 1 means hours and
                                                    // anything else means days, the same mapping
                                                    // isTimeToMonitorDisk uses.
                                                    string msg = String.Format("Drive {0} on {1} has less than {2}{3} free space." +
                                                                                "<br/>Total Size={4}" +
                                                                                "<br/>Free Space={5}" +
                                                                                "<br/>DiskFerret, running on {6}, has been configured to notify you every {7} {8}." +
                                                                                "{9}",
                                                                                name, hostName, alert, (alertType == TYPE_MB ? "MB" : (alertType == TYPE_PERCENT ? "%" : "GB")),
                                                                                Utils.FormatSize(size), Utils.FormatSize(freeSpace),
                                                                                Environment.MachineName,
                                                                                alertInterval, (alertIntervalType == 0 ? "minutes" :
                                                                                                   (alertIntervalType == 1 ? "hours" : "days")),
                                                                                (scanOnAlert ? "<br/>DiskFerret has also been configured to scan the drive and email a link to the scan file when an alert condition occurs. You will receive the email when the scan is complete." : ""));
                                                    Log.Info(msg);

                                                    // One email is sent per low drive per check. Because
                                                    // LastMonitored is stamped on every check, the alert
                                                    // interval also sets how often the drive is checked
                                                    // at all.
                                                    Email mailer = new Email();
                                                    mailer.Send(toEmail, emailSubject, msg);

                                                    if (scanOnAlert)
                                                    {
                                                        ScheduleItem sched = new ScheduleItem();

                                                        sched.name = String.Format("\\\\{0}\\{1}", hostName, name);
                                                        // The scan path is the administrative share of the
                                                        // disk's first letter; for example, host SRV and
                                                        // disk "D:" give \\SRV\D$.
                                                        sched.paths = String.Format("\\\\{0}\\{1}", hostName, (name.Substring(0, 1) + "$"));
                                                        sched.scanFilePath = scanPath;
                                                        sched.frequency = 0;
                                                        sched.status = 1;
                                                        sched.dateScheduled = DateUtils.ToJavaTime(DateTime.Now);
                                                        sched.email = true;
                                                        sched.emailAddress = toEmail;
                                                        // Scan credentials are copied only under the same
                                                        // all-non-empty rule as the WMI connection.
                                                        // Otherwise these fields keep ScheduleItem's
                                                        // defaults.
                                                        if (domain.Length > 0 && user.Length > 0 && pwd.Length > 0)
                                                        {
                                                            sched.fServiceCredentials = false;
                                                            sched.domain = domain;
                                                            sched.user = user;
                                                            sched.pwd = pwd;
                                                        }
                                                        cfg.AddSchedule(sched);
                                                        // Saving also writes the LastMonitored stamps
                                                        // already changed in the same document.
                                                        cfg.Save();
                                                    }
                                                    // Only the first disk whose name matches is handled.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Log.Exception(ex);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Exception(ex);
                }

                // This sleep also runs after an exception, so a settings error does not make the
                // loop spin. Stop interrupts a sleep that outlasts its wait; the loop then ends.
                try
                {
                    Thread.Sleep(interval);
                }
                catch (ThreadInterruptedException)
                {
                }
            }
        }

        /// <summary>
        /// A host is due as soon as any one of its drives is due. It returns false if a stop is
        /// requested before a due drive is found.
        /// </summary>
        bool isTimeToMonitorHost(XmlNode nodeHost)
        {
            XmlNodeList nodeListDisks = nodeHost.SelectNodes("Drive");
            foreach (XmlNode nodeDisk in nodeListDisks)
            {
                if (fRun_ == false)
                    break;

                if (isTimeToMonitorDisk(nodeDisk))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A drive is due when it has no LastMonitored stamp, or once its alert interval has passed
        /// since that stamp.
        /// </summary>
        bool isTimeToMonitorDisk(XmlNode nodeDisk)
        {
            int alertType = Convert.ToInt32(nodeDisk["ThresholdType"].InnerText);
            
            // A TYPE_NONE drive is never due.
            if (alertType != TYPE_NONE)
            {
                long now = DateUtils.ToJavaTime(DateTime.Now);
                XmlNode lastMonitored = nodeDisk["LastMonitored"];
                if (lastMonitored == null)
                    return true;

                long then = Convert.ToInt64(lastMonitored.InnerText);
                int alertInterval = Convert.ToInt32(nodeDisk["AlertUnits"].InnerText);
                int alertIntervalType = Convert.ToInt32(nodeDisk["AlertUnitType"].InnerText);
                // Example: AlertUnits 2 with AlertUnitType 1 gives then + 2 × 3,600,000 = then +
                // 7,200,000 ms. The long cast makes the multiplication run in 64 bits.
                long checkTime = then + ((long)alertInterval * ((alertIntervalType == 0) ? 60000
                                                        : ((alertIntervalType == 1) ? (60000 * 60)
                                                        : (60000 * 60 * 24))));

                if (now >= checkTime)
                    return true;

                // This is logged only when the interval has not yet passed; TYPE_NONE drives
                // return false silently.
                Log.Debug("Not time to monitor " + nodeDisk["Name"].InnerText);
            }
            return false;
        }
    }
}
