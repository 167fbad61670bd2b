namespace DiskFerretCore
{
    /// <summary>
    /// A queued scan of a drive, as DeamonMonitor fills it in when a drive is low.
    /// </summary>
    public class ScheduleItem
    {
        public string name;
        public string paths;
        public string scanFilePath;
        public int frequency;
        public int status;
        public long dateScheduled;
        public bool email;
        public string emailAddress;
        /// <summary>
        /// True unless the scan is given its own domain, user and pwd.
        /// </summary>
        public bool fServiceCredentials = true;
        public string domain;
        public string user;
        public string pwd;
    }
}
