using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace DiskFerretCore
{
    /// <summary>
    /// The settings file Settings.xml from the executable's folder.
    /// </summary>
    public class Config
    {
        public XmlDocument doc = new XmlDocument();
        readonly string path_ = Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), "Settings.xml");

        public Config()
        {
            doc.Load(path_);
        }

        /// <summary>
        /// Queues a scan: a Schedule element under Schedules, with a child named as each field of
        /// the item and the pwd stored encrypted, as a host's Pwd is.
        /// </summary>
        public void AddSchedule(ScheduleItem item)
        {
            XmlElement schedules = doc.DocumentElement["Schedules"]
                ?? (XmlElement)doc.DocumentElement.AppendChild(doc.CreateElement("Schedules"));
            XmlNode schedule = schedules.AppendChild(doc.CreateElement("Schedule"));
            foreach (FieldInfo field in typeof(ScheduleItem).GetFields())
            {
                object value = field.GetValue(item);
                string text = value is bool flag ? XmlConvert.ToString(flag) : Convert.ToString(value);
                if (field.Name == "pwd" && text.Length > 0)
                    text = new TripleDES().Encrypt(text);
                schedule.AppendChild(doc.CreateElement(field.Name)).InnerText = text;
            }
        }

        public void Save()
        {
            doc.Save(path_);
        }
    }
}
