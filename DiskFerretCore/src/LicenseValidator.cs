using System;
using System.Net;
using System.Xml;

namespace DiskFerretCore
{
    public class LicenseValidator
    {
        /// <summary>
        /// Posts the licence Key from the settings to the licence Server that they name, which
        /// answers &lt;License&gt;&lt;Paid&gt;true|false&lt;/Paid&gt;&lt;Status&gt;text&lt;/Status&gt;&lt;/License&gt;.
        /// Returns true only for a paid licence; a failure to ask is not one.
        /// </summary>
        public bool ValidateLicenseAtStartup(out bool isPaid, out string licenseStatus)
        {
            isPaid = false;
            try
            {
                XmlNode settings = App.cfg.doc.DocumentElement["License"];
                XmlDocument answer = new XmlDocument();
                using (WebClient client = new WebClient())
                {
                    answer.LoadXml(client.UploadString(settings["Server"].InnerText, settings["Key"].InnerText));
                }
                isPaid = answer.DocumentElement["Paid"].InnerText == "true";
                licenseStatus = answer.DocumentElement["Status"].InnerText;
            }
            catch (Exception ex)
            {
                licenseStatus = "Licence check failed: " + ex.Message;
            }
            Log.Info("Licence: " + licenseStatus);
            return isPaid;
        }
    }
}
